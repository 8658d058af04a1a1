/*
 * Backs a column's filter-and-sort popup. It holds the column's checkable values, narrows what is
 * shown by a case-insensitive search, keeps checked and total counts, and runs two sort toggles
 * that cannot both be on. Checking or unchecking any item sends the full set of checked (Name,
 * EqualsValue) pairs to the schedule view model's tag filter for the column. Turning a toggle on
 * clears the other, applies the sort and records the state on SortedItem. Turning a toggle off
 * only records the state. Each toggle's brushes swap between green and grey to show whether it is
 * on.
 */
using System;
using System.Collections.ObjectModel;
using Application = System.Windows.Application;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using ObveRa.Common.ScheduleView;

namespace ObveRa.Common
{
    public class FilterSortModel : INotifyPropertyChanged
    {
        private string searchText;
        private ICollectionView itemsView;
        private int _count01;
        private int _count02;
        
        private bool sortAZ;
        private bool sortZA;
        private Brush  azForeground;
        private Brush  azBackground;

        private Brush zaForeground;
        private Brush zaBackground;

        private readonly ProductsAssetsViewModel scheduleViewModel;
        private readonly TagColumn                selectedColumn;

        public ObservableCollection<CheckableItem> Items { get; }
        
        // Brushes resolved once
        private readonly Brush greenBrush;   // GreenColour
        private readonly Brush greyBrush;    // FourthBackgroundColor

        /// <summary>
        /// Both resource values are cast to SolidColorBrush, so a value of any other brush type
        /// throws InvalidCastException. A null tuple leaves both sorts off.
        /// </summary>
        public FilterSortModel(ObservableCollection<CheckableItem> checkableItems, ResourceDictionary dictionary, Tuple<bool, bool> sorting, ProductAssetsWindow scheduleWindow, TagColumn column)
        {
            greenBrush = (SolidColorBrush)dictionary["GreenColour"];
            greyBrush = (SolidColorBrush)dictionary["FourthBackgroundColor"];
            
            scheduleViewModel = scheduleWindow.ViewModel ;
            selectedColumn = column ;
            
            // Copies the items so that checked ones come first (true sorts before false when
            // descending). Items with the same checked state keep their original relative order.
            // The item objects are shared with the caller, so they are subscribed to directly.
            Items = new ObservableCollection<CheckableItem>(
                      checkableItems.OrderByDescending(x => x.IsChecked));
            
            foreach (var item in Items)
                item.PropertyChanged += ItemOnPropertyChanged;

            // Keeps the IsChecked subscriptions in step with items added to or removed from Items
            // later, and refreshes the counts after each change.
            Items.CollectionChanged += (s, e) =>
            {
                if (e.NewItems != null)
                    foreach (CheckableItem item in e.NewItems)
                        item.PropertyChanged += ItemOnPropertyChanged;

                if (e.OldItems != null)
                    foreach (CheckableItem item in e.OldItems)
                        item.PropertyChanged -= ItemOnPropertyChanged;

                UpdateCounts();
            };

            ItemsView = CollectionViewSource.GetDefaultView(Items);
            // The filter is attached to the collection's default view, so every view bound to
            // Items sees the same search filtering.
            ItemsView.Filter = FilterItems;

          
            // Initial sort state — do NOT trigger side effects at startup
            _suppressSortSideEffects = true;
            // Sets the fields directly and raises notifications, so bindings show the incoming
            // sort state without calling ApplySort or SetColumn.
            sortAZ = sorting?.Item1 ?? false;
            sortZA = sorting?.Item2 ?? false;
            OnPropertyChanged(nameof(SortAZ));
            OnPropertyChanged(nameof(SortZA));
            _suppressSortSideEffects = false;

            UpdateCounts();
            UpdateAZColors();
            UpdateZAColors();
        }

        public ICollectionView ItemsView
        {
            get => itemsView;
            set { itemsView = value; OnPropertyChanged(nameof(ItemsView)); }
        }

        public string SearchText
        {
            get => searchText;
            set
            {
                searchText = value;
                OnPropertyChanged(nameof(SearchText));
                // Refresh runs FilterItems again on every item, so the visible list follows each
                // keystroke.
                ItemsView?.Refresh();
            }
        }
        
        /// <summary>
        /// While true, the sort setters update their own state and brushes but skip the view-model
        /// calls. This lets one toggle switch off the other without a second sort.
        /// </summary>
        private bool _suppressSortSideEffects;

        public bool SortAZ
        {
            get => sortAZ;
            set
            {
                // The equality guard stops the two setters from calling each other endlessly.
                if (sortAZ == value) return;

                sortAZ = value;
                OnPropertyChanged(nameof(SortAZ));
                UpdateAZColors();

                if (_suppressSortSideEffects)
                    return;

                if (sortAZ)
                {
                    // Example: ZA is on and the user sets SortAZ to true. SortZA becomes false
                    // without side effects, then ApplySort(column, true) runs once and
                    // SetColumn(column, true, false) records the state.
                    _suppressSortSideEffects = true;
                    SortZA = false;
                    _suppressSortSideEffects = false;

                    scheduleViewModel.ApplySort(selectedColumn, true);
                    scheduleViewModel.SortedItem.SetColumn(selectedColumn , (sortAZ) , SortZA);
                }
                else
                {
                    // Switching off records (false, current ZA) but does not reapply any sort.
                    scheduleViewModel.SortedItem.SetColumn(selectedColumn , (sortAZ) , SortZA);
                }
            }
        }
        public bool SortZA
        {
            get => sortZA;
            set
            {
                if (sortZA == value) return;

                sortZA = value;
                OnPropertyChanged(nameof(SortZA));
                UpdateZAColors();

                if (_suppressSortSideEffects)
                    return;

                if (sortZA)
                {
                    _suppressSortSideEffects = true;
                    SortAZ = false;
                    _suppressSortSideEffects = false;

                    // The false argument asks for the descending sort that matches this toggle.
                    scheduleViewModel.ApplySort(selectedColumn, false);
                    scheduleViewModel.SortedItem.SetColumn(selectedColumn , SortAZ , sortZA);
                }
                else
                {
                    scheduleViewModel.SortedItem.SetColumn(selectedColumn , SortAZ , sortZA);
                }
            }
        }

        // ---------- Properties ----------
        public Brush AZForeground
        {
            get => azForeground;
            private set { azForeground = value; OnPropertyChanged(nameof(AZForeground)); }
        }

        public Brush AZBackground
        {
            get => azBackground;
            private set { azBackground = value; OnPropertyChanged(nameof(AZBackground)); }
        }

        public Brush ZAForeground
        {
            get => zaForeground;
            private set { zaForeground = value; OnPropertyChanged(nameof(ZAForeground)); }
        }

        public Brush ZABackground
        {
            get => zaBackground;
            private set { zaBackground = value; OnPropertyChanged(nameof(ZABackground)); }
        }


        /// <summary>
        /// Count01 is the number of checked items and Count02 is the total. Both count all of
        /// Items, including items hidden by the search.
        /// </summary>
        public int Count01
        {
            get => _count01;
            private set { _count01 = value; OnPropertyChanged(nameof(Count01)); }
        }
        public int Count02
        {
            get => _count02;
            private set { _count02 = value; OnPropertyChanged(nameof(Count02)); }
        }

        // ---------- Internal Logic ----------
        private void ItemOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only IsChecked changes matter. The whole checked set is sent each time, so
            // unchecking everything sends an empty list.
            if (e.PropertyName == nameof(CheckableItem.IsChecked))
            {
                // Update the counts first
                UpdateCounts();
                
                // Keep track of current checked filters
                var currentCheckedFilters = Items
                    .Where(i => i.IsChecked)
                    .Select(i => (i.Name, i.EqualsValue))
                    .ToList();
                
                scheduleViewModel.SetTagFilter(selectedColumn,currentCheckedFilters);
            }
        }

        private void UpdateCounts()
        {
            Count02 = Items.Count;
            Count01 = Items.Count(i => i.IsChecked);
        }

        private void UpdateAZColors()
        {
            // The active toggle gets a green background with grey text, and the inactive one gets
            // the reverse.
            if (SortAZ)
            {
                AZBackground = greenBrush;
                AZForeground = greyBrush;
            }
            else
            {
                AZBackground = greyBrush;
                AZForeground = greenBrush;
            }
        }

        private void UpdateZAColors()
        {
            if (SortZA)
            {
                ZABackground = greenBrush;
                ZAForeground = greyBrush;
            }
            else
            {
                ZABackground = greyBrush;
                ZAForeground = greenBrush;
            }
        }

        /// <summary>
        /// The query is deferred, so it shows the checked state at the time it is enumerated, in
        /// the order of Items.
        /// </summary>
        public IEnumerable<string> GetCheckedItemNames()
        {
            return Items.Where(i => i.IsChecked).Select(i => i.Name);
        }

        private bool FilterItems(object obj)
        {
            // An empty or whitespace-only search shows every item.
            if (string.IsNullOrWhiteSpace(SearchText))
                return true;

            if (obj is CheckableItem ci)
                return ci.Name?.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0;

            return false;
        }

        // ---------- INotifyPropertyChanged ----------
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
