/*
 * Backs a filter-and-sort popup for one schedule column. It holds the column's checkable values,
 * filters them by search text through a WPF collection view, and counts checked versus total
 * items. Checking or unchecking any item sends the full set of checked (Name, EqualsValue) pairs
 * to the schedule view model as that column's tag filter. The two sort flags exclude each other:
 * turning one on clears the other, applies the sort and records the column's sort state. The
 * button brushes swap between the green and grey resources to show which sort is active.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Media;

namespace ObveRa.Common
{
    public class ScheduleFilterSortModel : INotifyPropertyChanged
    {
        #region Properties Fields

        string searchText;
        ICollectionView itemsView;
        /// <summary>
        /// Count01 is the number of checked items and Count02 the total, as set by UpdateCounts.
        /// </summary>
        private int _count01;
        private int _count02;

        private bool sortAZ = false;
        private bool sortZA = false;

        private Brush azForeground;
        private Brush azBackground;
        private Brush zaForeground;
        private Brush zaBackground;

        /// <summary>
        /// Read once from the resource dictionary in the constructor; each cast throws if its entry
        /// is not a SolidColorBrush.
        /// </summary>
        private readonly Brush greenBrush;
        private readonly Brush greyBrush;

        private ScheduleViewModel scheduleViewModel;
        private ObveRa.Common.ScheduleView.TagColumn selectedColumn;

        #endregion

        #region Collections

        public ObservableCollection<CheckableItem> Items { get; }

        #endregion

        #region Constructor

        /// <summary>
        /// sorting carries the initial (A-Z, Z-A) flags, and a null tuple means neither is on.
        /// </summary>
        public ScheduleFilterSortModel(ObservableCollection<CheckableItem> checkableItems,
            ResourceDictionary dictionary,
            Tuple<bool, bool> sorting,
            ScheduleWindow scheduleWindow,
            ObveRa.Common.ScheduleView.TagColumn column)
        {
            greenBrush = (SolidColorBrush)dictionary["GreenColour"];
            greyBrush = (SolidColorBrush)dictionary["FourthBackgroundColor"];

            this.scheduleViewModel = scheduleWindow.ViewModel;
            this.selectedColumn = column;

            // Puts checked items first; OrderByDescending is a stable sort, so items keep their
            // relative order inside the checked and unchecked groups.
            Items = new ObservableCollection<CheckableItem>(
                checkableItems.OrderByDescending(x => x.IsChecked)
            );

            foreach (var item in Items)
            {
                item.PropertyChanged += ItemOnPropertyChanged;
            }

            // Attaches the handler to items added later and detaches it from removed ones, then
            // recounts after every change.
            Items.CollectionChanged += (s, e) =>
            {
                if (e.NewItems != null)
                {
                    foreach (CheckableItem newItem in e.NewItems)
                        newItem.PropertyChanged += ItemOnPropertyChanged;
                }

                if (e.OldItems != null)
                {
                    foreach (CheckableItem oldItem in e.OldItems)
                        oldItem.PropertyChanged -= ItemOnPropertyChanged;
                }

                UpdateCounts();
            };

            // The default view is shared by any control bound to this same collection, and
            // FilterItems decides what it shows.
            ItemsView = CollectionViewSource.GetDefaultView(Items);
            ItemsView.Filter = FilterItems;

            // The initial flags go straight into the fields instead of through the setters, so
            // opening the popup neither calls ApplySort nor records the sort state again.
            _suppressSortSideEffects = true;
            sortAZ = sorting?.Item1 ?? false;
            sortZA = sorting?.Item2 ?? false;
            OnPropertyChanged(nameof(SortAZ));
            OnPropertyChanged(nameof(SortZA));
            _suppressSortSideEffects = false;
            // Counts and brushes are computed here because the setters that normally update the
            // brushes were bypassed.
            UpdateCounts();
            UpdateAZColors();
            UpdateZAColors();
        }

        #endregion

        #region Properties

        public ICollectionView ItemsView
        {
            get => itemsView;
            set
            {
                itemsView = value;
                OnPropertyChanged(nameof(ItemsView));
            }
        }

        public string SearchText
        {
            get => searchText;
            set
            {
                // There is no equality check, so every assignment refreshes the view and re-runs
                // FilterItems on each item.
                searchText = value;
                OnPropertyChanged(nameof(SearchText));
                ItemsView?.Refresh();
            }
        }

        /// <summary>
        /// Set while one sort setter clears the other, so the cleared flag only updates its
        /// notification and brush and does not call the schedule view model.
        /// </summary>
        private bool _suppressSortSideEffects;

        public bool SortAZ
        {
            get => sortAZ;
            set
            {
                if (sortAZ != value)
                {
                    sortAZ = value;
                    OnPropertyChanged(nameof(SortAZ));
                    UpdateAZColors();

                    if (_suppressSortSideEffects) return;

                    // Turning A-Z on clears Z-A quietly, sorts ascending, then records (column,
                    // true, false); turning it off records (column, false, false) without calling
                    // ApplySort.
                    if (sortAZ)
                    {
                        _suppressSortSideEffects = true;
                        SortZA = false;
                        _suppressSortSideEffects = false;
                        scheduleViewModel.ApplySort(selectedColumn, true);
                        scheduleViewModel.SortedItem.SetColumn(selectedColumn, sortAZ, SortZA);
                    }
                    else
                    {
                        scheduleViewModel.SortedItem.SetColumn(selectedColumn, sortAZ, SortZA);
                    }
                }
            }
        }

        public bool SortZA
        {
            get => sortZA;
            set
            {
                if (sortZA != value)
                {
                    sortZA = value;
                    OnPropertyChanged(nameof(SortZA));
                    UpdateZAColors();

                    if (_suppressSortSideEffects) return;

                    // Mirror of SortAZ: it clears A-Z quietly, calls ApplySort with false for
                    // descending, then records (column, false, true).
                    if (sortZA)
                    {
                        _suppressSortSideEffects = true;
                        SortAZ = false;
                        _suppressSortSideEffects = false;
                        scheduleViewModel.ApplySort(selectedColumn, false);
                        scheduleViewModel.SortedItem.SetColumn(selectedColumn, SortAZ, sortZA);
                    }
                    else
                    {
                        scheduleViewModel.SortedItem.SetColumn(selectedColumn, SortAZ, sortZA);
                    }
                }
            }
        }

        public Brush AZForeground
        {
            get => azForeground;
            private set
            {
                azForeground = value;
                OnPropertyChanged(nameof(AZForeground));
            }
        }

        public Brush AZBackground
        {
            get => azBackground;
            private set
            {
                azBackground = value;
                OnPropertyChanged(nameof(AZBackground));
            }
        }

        public Brush ZAForeground
        {
            get => zaForeground;
            private set
            {
                zaForeground = value;
                OnPropertyChanged(nameof(ZAForeground));
            }
        }

        public Brush ZABackground
        {
            get => zaBackground;
            private set
            {
                zaBackground = value;
                OnPropertyChanged(nameof(ZABackground));
            }
        }

        public int Count01
        {
            get => _count01;
            private set
            {
                _count01 = value;
                OnPropertyChanged(nameof(Count01));
            }
        }

        public int Count02
        {
            get => _count02;
            private set
            {
                _count02 = value;
                OnPropertyChanged(nameof(Count02));
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Ignores every property but IsChecked and sends the complete checked list each time, not
        /// just the item that changed. With A and C checked out of A, B and C, the filter receives
        /// two pairs, Count01 becomes 2 and Count02 is 3.
        /// </summary>
        private void ItemOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(CheckableItem.IsChecked))
                return;

            UpdateCounts();

            var checkedValues = Items
                .Where(i => i.IsChecked)
                .Select(i => (i.Name, i.EqualsValue))
                .ToList();

            scheduleViewModel.SetTagFilter(selectedColumn, checkedValues);
        }

        private void UpdateCounts()
        {
            Count02 = Items.Count;
            Count01 = Items.Count(i => i.IsChecked);
        }

        /// <summary>
        /// The active sort gets a green background with grey text, and the inactive one has the
        /// pair inverted.
        /// </summary>
        private void UpdateAZColors()
        {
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
        /// Lazy, so it reflects checked state at the moment it is enumerated.
        /// </summary>
        public IEnumerable<string> GetCheckedItemNames()
        {
            return Items
                .Where(i => i.IsChecked)
                .Select(i => i.Name);
        }

        private bool FilterItems(object obj)
        {
            // Blank or whitespace search text shows every item.
            if (string.IsNullOrWhiteSpace(SearchText))
                return true;

            if (obj is not CheckableItem item)
                return false;

            // Case-insensitive substring match on Name; a null Name makes the left side null, and
            // null >= 0 is false, so such items are hidden.
            return item.Name?.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        #endregion

        #region Property Changed

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
