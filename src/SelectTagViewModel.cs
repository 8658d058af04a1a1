using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace ObveRa.Common
{
    /// <summary>
    /// The tag picker: up to three columns can be ticked, and the order they were ticked in
    /// gives Tag01, Tag02 and Tag03.
    /// </summary>
    public class SelectTagViewModel : ViewModelBase
    {
        public const int MaxTags = 3;
        private readonly List<CheckableTagItem> checkOrder = new List<CheckableTagItem>();
        private ObservableCollection<CheckableTagItem> items;

        public SelectTagViewModel(ObservableCollection<CheckableTagItem> items, ResourceDictionary dictionary)
        {
            Items = items;
        }

        public ObservableCollection<CheckableTagItem> Items
        {
            get => items;
            set
            {
                if (items != null)
                    foreach (var item in items) item.PropertyChanged -= Item_PropertyChanged;
                items = value ?? new ObservableCollection<CheckableTagItem>();
                checkOrder.Clear();
                foreach (var item in items)
                {
                    item.PropertyChanged += Item_PropertyChanged;
                    if (item.IsChecked) checkOrder.Add(item);
                }
                UpdateSelectable();
                OnPropertyChanged(nameof(Items));
            }
        }

        /// <summary>The ticked columns' names, in the order they were ticked.</summary>
        public IEnumerable<string> CheckedNames => checkOrder.Select(i => i.Name).ToList();

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(CheckableTagItem.IsChecked) || sender is not CheckableTagItem item)
                return;

            checkOrder.Remove(item);
            if (item.IsChecked)
            {
                if (checkOrder.Count >= MaxTags)
                {
                    item.IsChecked = false;
                    return;
                }
                checkOrder.Add(item);
            }
            UpdateSelectable();
        }

        private void UpdateSelectable()
        {
            bool full = checkOrder.Count >= MaxTags;
            foreach (var item in items)
                item.IsSelectable = item.IsChecked || !full;
        }
    }
}
