/*
 * Backs a WPF schedule panel that lists products against the Revit elements linked to them, one
 * row per linked element, and lets the user search, filter by three configurable tag columns and
 * sort. The constructor starts two asynchronous loads that can finish in either order. One fills
 * the category drop-down and selects a category restored from document storage. The other sets the
 * custom columns, tag headers and products. Each path calls LoadItems, which builds rows only once
 * both a category and products exist. Rows go into Items, whose default collection view applies
 * FilterItems, and after each search, filter or sort change UpdateVisibleItemGroups restyles each
 * product's first visible row as its header and the rest as indented child rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ObveRa.Common.Models;
using ObveRa.Common.ScheduleView;
using ObveRa.Common.Service;
using ObveRa.Common.Utils;
using ObveRa.Common.Forms.ViewModels;
using TagHeaderObject = ObveRa.Common.Forms.ViewModels.ScheduleViewModel.TagHeaderObject;

namespace ObveRa.Common
{
    public class ScheduleViewModel : ViewModelBase
    {
        /// <summary>
        /// Id of the pseudo-category that LoadCategories inserts first. LoadItems compares against
        /// it ordinally to show every product, and it is the fallback selection when no saved
        /// schedule matches.
        /// </summary>
        private const string SelectAllCategoryId = "__ALL__";
        private const string SelectAllCategoryName = "Select All";

        private ObservableCollection<DaldavelCategory> categories;
        private DaldavelCategory selectedCategory;
        private Visibility emptySchedulesVisibility = Visibility.Collapsed;
        private Visibility dropDownVisibility;
        private string selectedProjectId;
        private string version;
        private string textMessage;
        private ICommand emptyButtonCommand;
        private DaldavelCategory currentCategory;
        private SolidColorBrush greenColour;
        private SolidColorBrush grayColour;
        private string emptyButtonText;
        private string syncTime;
        private SortedItem sortedItem;
        private TagHeaderObject tagHeaderObject;
        /// <summary>
        /// Custom schedule columns from the last refresh. GetTagProperty, getColumnByName and every
        /// TagProcessing call read it, so it must be set before headers are applied or rows are
        /// built.
        /// </summary>
        public List<ScheduleCustomColumn> customProperties;
        /// <summary>
        /// False from construction until UpdateProductsAnRevitElements has products and has built
        /// the rows.
        /// </summary>
        private bool _canCloseWindow;
        private ObservableCollection<string> availableTagHeaders;
        private ICommand reprocessItemsCommand;
        /// <summary>
        /// Filter values per tag column. FilterItems ORs the entries within one column and ANDs the
        /// columns together. Only these three keys exist, and the lists are cleared in place rather
        /// than replaced.
        /// </summary>
        private readonly Dictionary<TagColumn, List<(string value, bool isWildcard)>> _activeFilters =
            new Dictionary<TagColumn, List<(string, bool)>>
            {
                { TagColumn.Tag01, new List<(string, bool)>() },
                { TagColumn.Tag02, new List<(string, bool)>() },
                { TagColumn.Tag03, new List<(string, bool)>() }
            };
        /// <summary>
        /// Rank of each (ProductId, scheduleRowId) group, set by the position of its first row in
        /// Items. ComputeGroupOrder builds it for the custom sort.
        /// </summary>
        private Dictionary<Tuple<string, string>, int> _groupOrder;
        /// <summary>
        /// Sort text for each group, taken from the group's first row for the column being sorted.
        /// </summary>
        private Dictionary<Tuple<string, string>, string> _groupSortKeys;
        /// <summary>
        /// Position of each row within its own group in Items order, with 0 for the group's first
        /// row.
        /// </summary>
        private Dictionary<ItemModel, int> _itemOriginalIndices;

        /// <summary>
        /// Revit elements available for linking. They are collected from the model only when none
        /// were passed to the constructor, and the same list is kept across RefreshData calls.
        /// </summary>
        public List<RevitElement> RevitElements { get; private set; }
        public List<Product> DaldavelProducts { get; set; }

        public event EventHandler<OpenApplyMaterialsEventArgs> OpenApplyMaterialsRequested;
        public event EventHandler CloseRequested;

        string searchText;
        private List<CheckableItem> tag01Elements;
        private List<CheckableItem> tag02Elements;
        private List<CheckableItem> tag03Elements;

        

        public ScheduleViewModel(string selectedProjectId, ResourceDictionary dictionary, List<RevitElement> existingRevitElements = null)
        {
            // Both brushes fall back to plain green and gray when the resource dictionary lacks
            // the keys.
            greenColour = dictionary.Contains("GreenColour") ? (SolidColorBrush)dictionary["GreenColour"] : new SolidColorBrush(Colors.Green);
            grayColour = dictionary.Contains("SecondaryGray") ? (SolidColorBrush)dictionary["SecondaryGray"] : new SolidColorBrush(Colors.Gray);
            categories = new ObservableCollection<DaldavelCategory>();
            version = ConfigurationManager.VersionEnvironment;
            // Items is assigned before the loads start, so its view and filter already exist when
            // rows arrive.
            Items = new ObservableCollection<ItemModel>();
            this.selectedProjectId = selectedProjectId;
            AvailableTagHeaders = new ObservableCollection<string>();
            ReprocessItemsCommand = new RelayCommand(_ => ReprocessItemsWithNewTagHeaders(), null);
            RevitElements = existingRevitElements;
            // UpdateProductsAnRevitElements collects Revit elements synchronously before its first
            // await when no list was passed, so construction waits on that model scan.
            UpdateProductsAnRevitElements(selectedProjectId);
            LoadCategories(selectedProjectId);
            SyncTime = Utils.EpochHelper.GetElapsedSinceEpoch();
            SortedItem = new SortedItem();
            TagHeaderObject = new TagHeaderObject();
            // Becomes true only after the product refresh has built the rows.
            CanCloseWindow = false;
        }

        /// <summary>
        /// Reruns both loads with the RevitElements already held, because
        /// UpdateProductsAnRevitElements only collects elements when that list is null. The
        /// category is chosen again from document storage once the categories arrive.
        /// </summary>
        public void RefreshData()
        {
            UpdateProductsAnRevitElements(selectedProjectId);
            LoadCategories(selectedProjectId);
            SyncTime = Utils.EpochHelper.GetElapsedSinceEpoch();
        }

        /// <summary>
        /// Not attached to any collection event. LoadCategories calls it after replacing
        /// Categories, to set the empty-state panel and restore the selected schedule.
        /// </summary>
        private void Categories_CollectionChanged()
        {
            if (Categories.Count == 0)
            {
                EmptySchedulesVisibility = Visibility.Visible;
                DropDownVisibility = Visibility.Collapsed;
                TextMessage = "Create a schedule in Daldavel to see them here";
                EmptyButtonCommand = new RelayCommand(_ =>
                {
                    Startup.DaldavelService.OpenProjectOnline(selectedProjectId);
                    
                }, null);
                EmptyButtonText = "Daldavel Project";
            }
            else
            {
                EmptySchedulesVisibility = Visibility.Collapsed;
                DropDownVisibility = Visibility.Visible;
                // The SelectedCategory setter saves the category id to document storage, and it is
                // read back here so each document reopens on its last schedule. An id no longer in
                // the list falls back to Select All, or to the first entry if Select All is
                // absent.
                string extensibleSchedule = Startup.ProjectExtensibleStorage.RetrieveVariableFromDocument("SelectedSchedule");
                if(!string.IsNullOrEmpty(extensibleSchedule))
                {
                    if (Categories.Any(p => p.CategoryId == extensibleSchedule))
                    {
                        SelectedCategory = Categories.First(p => p.CategoryId == extensibleSchedule);
                    }
                    else
                    {
                        var allCategory = Categories.FirstOrDefault(c => c.CategoryId == SelectAllCategoryId) ?? Categories.First();
                        SelectedCategory = allCategory;
                    }
                }
                else
                {
                    var allCategory = Categories.FirstOrDefault(c => c.CategoryId == SelectAllCategoryId) ?? Categories.First();
                    SelectedCategory = allCategory;
                }
            }
        }

        /// <summary>
        /// Select All is inserted at index 0 so it heads the drop-down. The collection is replaced
        /// rather than filled in place, so bindings get a single Categories change.
        /// </summary>
        private async void LoadCategories(string selectedProjectId)
        {
            List<DaldavelCategory> list = await Startup.ApiService.FetchCategoriesAsync(selectedProjectId);
            var selectAllCategory = new DaldavelCategory
            {
                CategoryId = SelectAllCategoryId,
                CategoryName = SelectAllCategoryName
            };
            list.Insert(0, selectAllCategory);
            Categories = new ObservableCollection<DaldavelCategory>(list);
            Categories_CollectionChanged();            
        }

        private async System.Threading.Tasks.Task GetCustomCategories(string selectedProjectId)
        {
            customProperties = await Startup.ApiService.GetCustomScheduleColumnsAsync(selectedProjectId);
            ApplyTagHeadersFromCustomProperties();
        }

        private void ApplyTagHeadersFromCustomProperties()
        {
            // Cleared first so headers from a previous refresh do not linger. Columns with an
            // empty name are left out of the choices.
            AvailableTagHeaders.Clear();

            if (customProperties != null && customProperties.Count > 0)
            {
                foreach (var p in customProperties)
                {
                    if (!string.IsNullOrEmpty(p.Name))
                        AvailableTagHeaders.Add(p.Name);
                }
            }


            // The three slots are resolved from the same column list by positions 0, 1 and 2, and
            // a name saved in the document can override each one.
            TagHeaderObject.Tag01HeaderProperty = GetTagProperty(customProperties, "Tag01", 0);
            TagHeaderObject.Tag02HeaderProperty = GetTagProperty(customProperties, "Tag02", 1);
            TagHeaderObject.Tag03HeaderProperty = GetTagProperty(customProperties, "Tag03", 2);

            UpdateTagHeaderVisibilities();
        }

        /// <summary>
        /// Picks the column shown in one of the three tag slots. A name saved in the document wins
        /// when it matches a column case-insensitively. "Empty" means the slot was cleared on
        /// purpose and yields null. A blank or unmatched saved name falls back to the column at
        /// position order. No columns, or order past the end of the list, yield null, so a project
        /// with fewer than three custom columns shows fewer tags.
        /// </summary>
        private static ScheduleCustomColumn GetTagProperty(IReadOnlyList<ScheduleCustomColumn> customProperties, string headerNumber, int order)
        {
            if (customProperties == null)
                return null;

            // This check comes before the saved name is read. With two columns, the Tag03 slot is
            // therefore null even when its saved name matches one of them.
            if (order < 0 || order >= customProperties.Count)
                return null;

            var saved = Startup.ProjectExtensibleStorage.RetrieveVariableFromDocument(headerNumber);
            if (string.IsNullOrWhiteSpace(saved))
                return customProperties[order];

            if (saved == "Empty")
                return null;

            var match = customProperties.FirstOrDefault(x =>
                string.Equals(x.Name, saved, StringComparison.OrdinalIgnoreCase));

            return match ?? customProperties[order];
        }

        /// <summary>
        /// A non-null category is saved to the document, search and tag filters are cleared while
        /// the old rows are still loaded, and then rows are reloaded. Assigning null only raises
        /// the change notification.
        /// </summary>
        public DaldavelCategory SelectedCategory
        {
            get => selectedCategory;
            set
            {
                selectedCategory = value;
                if(value != null)
                {
                    Startup.ProjectExtensibleStorage.SaveVariableToDocument("SelectedSchedule", value.CategoryId);
                    // Reset any active tag filters so leftover selections from a
                    // previous schedule don't hide the items of the new one.
                    ClearAllTagFilters();
                    LoadItems(selectedProjectId);
                    
                }
                OnPropertyChanged(nameof(SelectedCategory));
                
            }
        }

        public ObservableCollection<DaldavelCategory> Categories
        {
            get => categories;
            set { categories = value; OnPropertyChanged(nameof(Categories)); }
        }

        public Visibility EmptySchedulesVisibility
        {
            get => emptySchedulesVisibility;
            set { emptySchedulesVisibility = value; OnPropertyChanged(nameof(EmptySchedulesVisibility)); }
        }

        public Visibility DropDownVisibility
        {
            get => dropDownVisibility;
            set { dropDownVisibility = value; OnPropertyChanged(nameof(DropDownVisibility)); }
        }

        public string TextMessage
        {
            get => textMessage;
            set { textMessage = value; OnPropertyChanged(nameof(TextMessage)); }
        }

        public bool CanCloseWindow
        {
            get => _canCloseWindow;
            set
            {
                _canCloseWindow = value;
                OnPropertyChanged(nameof(CanCloseWindow));
            }
        }

        public ICommand EmptyButtonCommand
        {
            get => emptyButtonCommand;
            set { emptyButtonCommand = value; OnPropertyChanged(nameof(EmptyButtonCommand)); }
        }

        public string Version
        {
            get => version;
            set { version = value; OnPropertyChanged(nameof(Version)); }
        }

        public string SyncTime
        {
            get => syncTime;
            set { syncTime = value; OnPropertyChanged(nameof(SyncTime)); }
        }

        public string EmptyButtonText
        {
            get => emptyButtonText;
            set { emptyButtonText = value; OnPropertyChanged(nameof(EmptyButtonText)); }
        }

        public string SearchText
        {
            get => searchText;
            set
            {
                // Equal text returns early, so rebinding the same value does not refresh the view.
                // The refresh has to come before UpdateVisibleItemGroups, because that method
                // restyles only the rows left in the filtered view.
                if (searchText == value) return;
                searchText = value;
                OnPropertyChanged(nameof(SearchText));
                ItemsView?.Refresh();
                UpdateVisibleItemGroups();
                UpdateEmptyStateAfterFilter();
            }
        }

        /// <summary>
        /// Returns null for any TagColumn other than the three tag columns, including None.
        /// </summary>
        public List<CheckableItem> GetTagElements(TagColumn tag)
        {
            return tag switch
            {
                TagColumn.Tag01 => Tag01Elements,
                TagColumn.Tag02 => Tag02Elements,
                TagColumn.Tag03 => Tag03Elements,
                _ => null
            };
        }
        /// <summary>
        /// Counted on every read, so a change to an option's IsChecked reaches the UI only through
        /// the notifications raised in CheckableItem_PropertyChanged.
        /// </summary>
        public int Tag01CheckedCount => Tag01Elements?.Count(ci => ci.IsChecked) ?? 0;
        public int Tag02CheckedCount => Tag02Elements?.Count(ci => ci.IsChecked) ?? 0;
        public int Tag03CheckedCount => Tag03Elements?.Count(ci => ci.IsChecked) ?? 0;

        public Visibility Tag01CountVisibility => Tag01CheckedCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility Tag02CountVisibility => Tag02CheckedCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility Tag03CountVisibility => Tag03CheckedCount > 0 ? Visibility.Visible : Visibility.Collapsed;

        
        private void SubscribeCheckableItems(List<CheckableItem> items)
        {
            if (items == null) return;
            foreach (var ci in items)
            {
                // Unsubscribe first to avoid duplicate handlers after LoadItems()
                ci.PropertyChanged -= CheckableItem_PropertyChanged;
                ci.PropertyChanged += CheckableItem_PropertyChanged;
            }
        }

        /// <summary>
        /// The sender is not matched to its list, so all six count and visibility properties are
        /// raised for a change in any column.
        /// </summary>
        private void CheckableItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CheckableItem.IsChecked))
            {
                // Notify count bindings so UI refreshes instantly
                OnPropertyChanged(nameof(Tag01CheckedCount));
                OnPropertyChanged(nameof(Tag02CheckedCount));
                OnPropertyChanged(nameof(Tag03CheckedCount));
                OnPropertyChanged(nameof(Tag01CountVisibility));
                OnPropertyChanged(nameof(Tag02CountVisibility));
                OnPropertyChanged(nameof(Tag03CountVisibility));
                
            }
        }

        /// <summary>
        /// Replacing the list subscribes the new options and raises the count properties, because
        /// the checked count now depends on the new list.
        /// </summary>
        public List<CheckableItem> Tag01Elements
        {
            get => tag01Elements;
            set
            {
                tag01Elements = value;
                SubscribeCheckableItems(tag01Elements);   // ensure counts update on selection change
                OnPropertyChanged(nameof(Tag01Elements));
                OnPropertyChanged(nameof(Tag01CheckedCount));
                OnPropertyChanged(nameof(Tag01CountVisibility));
            }
        }
        public List<CheckableItem> Tag02Elements
        {
            get => tag02Elements;
            set
            {
                tag02Elements = value;
                SubscribeCheckableItems(tag02Elements);
                OnPropertyChanged(nameof(Tag02Elements));
                OnPropertyChanged(nameof(Tag02CheckedCount));
                OnPropertyChanged(nameof(Tag02CountVisibility));
                
            }
        }
        public List<CheckableItem> Tag03Elements
        {
            get => tag03Elements;
            set
            {
                tag03Elements = value;
                SubscribeCheckableItems(tag03Elements);
                OnPropertyChanged(nameof(Tag03Elements));
                OnPropertyChanged(nameof(Tag03CheckedCount));
                OnPropertyChanged(nameof(Tag03CountVisibility));
                
            }
        }

        /// <summary>
        /// True when the search box has non-blank text or any tag column holds a filter value.
        /// Checked options alone do not count until SetTagFilter copies them into the filters.
        /// </summary>
        public bool IsFiltered
        {
            get
            {
                bool hasSearch = !string.IsNullOrWhiteSpace(SearchText);
                bool hasTagFiltersAny = _activeFilters.Values.Any(list => list.Count > 0);
                return hasSearch || hasTagFiltersAny;
            }
        }
        public TagHeaderObject TagHeaderObject
        {
            get => tagHeaderObject;
            set
            {
                if (tagHeaderObject != value)
                {
                    tagHeaderObject = value;
                    OnPropertyChanged(nameof(TagHeaderObject));
                }
            }
        }

        public SortedItem SortedItem
        {
            get => sortedItem;
            set
            {
                if (sortedItem != value)
                {
                    sortedItem = value;
                    OnPropertyChanged(nameof(SortedItem));
                }
            }
        }

        private ICollectionView itemsView;
        private ObservableCollection<ItemModel> items;
        public ICollectionView ItemsView
        {
            get => itemsView;
            set
            {
                itemsView = value;
                OnPropertyChanged(nameof(ItemsView));
            }
        }

        /// <summary>
        /// A filter lives on the view, not on the collection, so replacing the collection fetches
        /// the default view for the new instance and reinstalls FilterItems on it. LoadItems keeps
        /// the same instance and uses Clear and Add, so the view, its filter and any custom sort
        /// stay in place.
        /// </summary>
        public ObservableCollection<ItemModel> Items
        {
            get => items;
            set
            {
                items = value;
                ItemsView = System.Windows.Data.CollectionViewSource.GetDefaultView(items);
                // Try to get the DefaultView (base CollectionView) and apply the filter delegate the signature matches CollectionView.Filter (Predicate<object>)
                ItemsView.Filter = new Predicate<object>(FilterItems);
                OnPropertyChanged(nameof(Items));
            }
        }

        public ObservableCollection<string> AvailableTagHeaders
        {
            get => availableTagHeaders;
            set
            {
                availableTagHeaders = value;
                OnPropertyChanged(nameof(AvailableTagHeaders));
            }
        }

        public ICommand ReprocessItemsCommand
        {
            get => reprocessItemsCommand;
            set
            {
                reprocessItemsCommand = value;
                OnPropertyChanged(nameof(ReprocessItemsCommand));
            }
        }

        /// <summary>
        /// Exact, case-sensitive name match, unlike the case-insensitive match in GetTagProperty. A
        /// name with no column yields null and leaves that slot empty.
        /// </summary>
        private ScheduleCustomColumn getColumnByName(string name)
        {
            return customProperties.FirstOrDefault(x => x.Name == name);
        }

        /// <summary>
        /// Maps the given names onto the slots by position: two names fill Tag01 and Tag02 and
        /// leave Tag03 null, and a null list empties all three. Row tags are recomputed, filters
        /// cleared and option lists rebuilt only when rows exist; with no rows, only the headers
        /// change.
        /// </summary>
        public void UpdateSelectedTagHeaders(IList<string> headers, bool clearUnspecified = true)
        {
            if (headers == null) { headers = Array.Empty<string>(); }

            TagHeaderObject.Tag01HeaderProperty = headers.Count > 0 ? getColumnByName(headers[0]) : null;
            TagHeaderObject.Tag02HeaderProperty = headers.Count > 1 ? getColumnByName(headers[1]) : null;
            TagHeaderObject.Tag03HeaderProperty = headers.Count > 2 ? getColumnByName(headers[2]) : null;
            UpdateTagHeaderVisibilities();

            if (Items != null && Items.Any())
            {
                foreach (var item in Items)
                {
                    var revitElement = item.RevitElem;
                    var listElements = new List<RevitElement> { revitElement };

                    // The header text decides whether the slot is used. The tooltip text is passed
                    // to GetTagContentCustom in the position where CreateItemModel passes the
                    // column's Name. The MultipleValues flags are not recomputed here.
                    if (!string.IsNullOrEmpty(TagHeaderObject.Tag01Header))
                    {
                        var tagContent = TagProcessing.GetTagContentCustom(TagHeaderObject.Tag01HeaderTooltip, listElements, customProperties,item.Product);
                        // TrimSmart cuts the display text to 13, while the tooltip keeps the full
                        // value that filtering and the option lists read.
                        item.Tag01 = tagContent.Item1.TrimSmart(13);
                        item.Tag01Tooltip = tagContent.Item1;
                    }
                    else
                    {
                        item.Tag01 = string.Empty;
                        item.Tag01Tooltip = string.Empty;
                    }

                    if (!string.IsNullOrEmpty(TagHeaderObject.Tag02Header))
                    {
                        var tagContent = TagProcessing.GetTagContentCustom(TagHeaderObject.Tag02HeaderTooltip, listElements, customProperties, item.Product);
                        item.Tag02 = tagContent.Item1.TrimSmart(13);
                        item.Tag02Tooltip = tagContent.Item1;
                    }
                    else
                    {
                        item.Tag02 = string.Empty;
                        item.Tag02Tooltip = string.Empty;
                    }

                    if (!string.IsNullOrEmpty(TagHeaderObject.Tag03Header))
                    {
                        var tagContent = TagProcessing.GetTagContentCustom(TagHeaderObject.Tag03HeaderTooltip, listElements, customProperties, item.Product);
                        item.Tag03 = tagContent.Item1.TrimSmart(13);
                        item.Tag03Tooltip = tagContent.Item1;
                    }
                    else
                    {
                        item.Tag03 = string.Empty;
                        item.Tag03Tooltip = string.Empty;
                    }
                }
                // Rows are changed in place, so this notification and the refresh below are what
                // make the grid and the filter see the new tag values.
                OnPropertyChanged(nameof(Items));
                // The option lists are rebuilt unchecked below, so the filters they held go too.
                foreach (var key in _activeFilters.Keys.ToList())
                    _activeFilters[key].Clear();
                ItemsView?.Refresh();
                UpdateVisibleItemGroups();
                UpdateUniqueTags();
            }
        }

        /// <summary>
        /// Items is cleared before the product check, so a category change never leaves the
        /// previous schedule's rows, even while products are still loading.
        /// </summary>
        private async void LoadItems(string selectedProjectId)
        {
            if (SelectedCategory == null) return;
            // Clear existing items before loading new ones
            Items.Clear();
            if (DaldavelProducts == null) return;
            
            IEnumerable<Product> filteredProducts;
            if (string.Equals(SelectedCategory.CategoryId, SelectAllCategoryId, StringComparison.Ordinal))
            {
                // "Select All" is a pseudo-category: show every product in the
                // project without filtering by DaldavelCategory membership. Some
                // products might not be tagged with any category, in which
                // case we still want them shown here.
                filteredProducts = DaldavelProducts.Where(p => p != null);
            }
            else
            {
                // A product with no category list is left out of a real category but still appears
                // under Select All.
                filteredProducts = DaldavelProducts
                    .Where(p => p?.Categories != null && p.Categories.Any(c => c.CategoryId == SelectedCategory.CategoryId));
            }


            // Rows are built in a separate list first and then appended to Items one at a time.
            var newItems = new List<ItemModel>();

            // Each product gives one row for its first linked element, or one row with no element
            // when it has none, then one extra row for each further element. Three elements give
            // rows for index 0, 1 and 2, and the last two are marked as additional.
            foreach (var product in filteredProducts)
            {
                var item = CreateItemModel(product);
                newItems.Add(item);

                // Add additional rows for remaining RevitElements
                var allElements = product.RevitElements;
                if (allElements != null && allElements.Count > 1)
                {
                    for (int elemIndex = 1; elemIndex < allElements.Count; elemIndex++)
                    {
                        item = CreateItemModel(product, isAdditionalElement: true, elementIndex: elemIndex);
                        newItems.Add(item);
                    }
                }
            }
            foreach (var item in newItems)
            {
                Items.Add(item);
            }
            
            // UpdateUniqueTags reads Items, not the filtered view, so the option lists include
            // values from rows hidden by the current filters.
            UpdateUIVisibility();
            UpdateVisibleItemGroups();
            UpdateUniqueTags();
        }

        private void UpdateUniqueTags()
        {
            // Options are built from the tooltips, which hold the full values rather than the
            // 13-character display text.
            Tag01Elements = GetUniqueTagElements(o => o.Tag01Tooltip, columnNumber:1);
            Tag02Elements = GetUniqueTagElements(o => o.Tag02Tooltip, columnNumber:2);
            Tag03Elements = GetUniqueTagElements(o => o.Tag03Tooltip, columnNumber:3);
        }

        /// <summary>
        /// Rows are grouped by exact value. Each value is split on commas and de-duplicated
        /// case-insensitively, and the first spelling met across all groups wins. For rows "Oak,
        /// Ash" then "ash", the first gives Oak and Ash and the second gives ash. Ash is kept, so
        /// the result is Ash, Oak, both unchecked.
        /// </summary>
        private List<CheckableItem> GetUniqueTagElements(Func<ItemModel, string> selector, int columnNumber)
        {
            // Choose a predicate based on columnNumber (1,2,3). Use explicit typing to satisfy analyzers.
            Func<ItemModel, bool> isMultipleValues = columnNumber switch
            {
                1 => (Func<ItemModel, bool>)(i => i.MultipleValues01),
                2 => (Func<ItemModel, bool>)(i => i.MultipleValues02),
                3 => (Func<ItemModel, bool>)(i => i.MultipleValues03),
                _ => (Func<ItemModel, bool>)(i => i.MultipleValues01 || i.MultipleValues02 || i.MultipleValues03)
            };

            // Produce IEnumerable<CheckableItem>, one per distinct value (order preserved by First()).
            IEnumerable<CheckableItem> BuildOptionsForGroup(IGrouping<string, ItemModel> group)
            {
                // Flatten the group into unique option values
                var uniqueOptions = group
                    .SelectMany(i => SplitOptions(selector(i)))
                    .Distinct(StringComparer.OrdinalIgnoreCase);

                // Create a CheckableItem for each distinct option
                foreach (var option in uniqueOptions)
                {
                    yield return new CheckableItem
                    {
                        Name = option,
                        IsChecked = false,
                        EqualsValue = true
                    };
                }
            };


            // Pieces are trimmed and blank ones dropped, so "a,, b , " yields "a" and "b". A null
            // or empty value yields nothing.
            static IEnumerable<string> SplitOptions(string? s)
            {
                if (string.IsNullOrEmpty(s)) return Enumerable.Empty<string>();
                return s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => x.Trim())
                        .Where(x => x.Length > 0);
            }

            // Empty values are skipped before grouping, so rows without a tag add no option.
            return Items
                .Where(item => !string.IsNullOrEmpty(selector(item)))
                .GroupBy(selector)
                .SelectMany(group => BuildOptionsForGroup(group))
                .GroupBy(ci => ci.Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(ci => ci.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }


        private async void UpdateProductsAnRevitElements(string selectedProjectId)
        {
            if (RevitElements == null)
            {
                // No pre-collected elements were passed in, so collect them
                // from the Revit model.
                RevitElements = Startup.RevitCollectorService.GetRevitElements();
            }

            // Fetches the schedule (incl. products and custom columns).
            var refresh = await ScheduleProductRefreshService.RefreshAsync(
                selectedProjectId,
                RevitElements);

            // Custom columns and headers are applied before LoadItems because CreateItemModel
            // reads the header properties they set. A null product list stops here and leaves
            // CanCloseWindow unchanged.
            customProperties = refresh.CustomColumns;
            ApplyTagHeadersFromCustomProperties();

            DaldavelProducts = refresh.Products;
            if (DaldavelProducts == null) return;
            LoadItems(selectedProjectId);
            CanCloseWindow = true;
        }

        /// <summary>
        /// elementIndex picks which linked element the row shows. When the product has no element
        /// at that index, the row gets no element, a "Link Revit Asset" button and a 30-unit left
        /// indent. Additional rows blank the company and product names; UpdateVisibleItemGroups
        /// restores them if the row becomes a group's top row.
        /// </summary>
        private ItemModel CreateItemModel(Product product, bool isAdditionalElement = false, int elementIndex = 0)
        {
            var allElements = product.RevitElements;
            // allElements?.Count is null when the list is null, and null > elementIndex is false,
            // so a product with no list counts as having no element.
            bool hasElement = allElements?.Count > elementIndex;
            var linkedElement = hasElement ? allElements[elementIndex] : null;

            // Holds one entry even when linkedElement is null, so GetTagValues always receives a
            // non-null list.
            var firstElementList = new List<RevitElement> { linkedElement };

            GetTagValues(TagHeaderObject.Tag01HeaderProperty, firstElementList, out var tag01, out var tag01Tooltip, out var multipleValues01);
            GetTagValues(TagHeaderObject.Tag02HeaderProperty, firstElementList, out var tag02, out var tag02Tooltip, out var multipleValues02);
            GetTagValues(TagHeaderObject.Tag03HeaderProperty, firstElementList, out var tag03, out var tag03Tooltip, out var multipleValues03);

            void GetTagValues(ScheduleCustomColumn header, List<RevitElement> e, out string value, out string tip, out bool multiple)
            {
                // The list passed in is never null, so this first branch always runs for a set
                // header and the "Daldavel" branch after it is never reached. A "-" placeholder
                // shows only when the slot is empty.
                if (header != null &&  e != null) 
                {
                    var resultCustom = TagProcessing.GetTagContentCustom(header.Name, e, customProperties, product);
                    value = resultCustom.Item1.TrimSmart(13);
                    tip = resultCustom.Item1;
                    multiple = resultCustom.Item2;
                }
                else if (header != null && header.DataSource == "Daldavel")
                {
                    var resultCustom = TagProcessing.GetTagContentCustom(header.Name, e, customProperties, product);
                    value = resultCustom.Item1.TrimSmart(13);
                    tip = resultCustom.Item1;
                    multiple = resultCustom.Item2;
                }
                else
                {
                    value = "-"; tip = string.Empty; multiple = false;
                }
            }

            // BrushColor is gray for any product with at least one linked element and green for
            // one with none, whichever row this is. HighlightButton receives its element through
            // the command parameter, while ButtonCommand captures this row's product and element.
            var item = new ItemModel
            {
                ImagePath = product.ProductImageUrl,
                CompanyName = isAdditionalElement ? "" : product.companyName.TrimSmart(40),
                CompanyNameTooltip = isAdditionalElement ? "" : product.companyName,
                ProductName = isAdditionalElement ? "" : product.Name.TrimSmart(40),
                ProductNameTooltip = isAdditionalElement ? "" : product.Name,
                ButtonText = hasElement ? linkedElement.Name.TrimSmart(13) : "Link Revit Asset",
                ButtonTooltip = hasElement ? linkedElement.Name : "Link Revit Asset",
                ButtonImage = hasElement ? linkedElement.Image :null,
                IsImageButtonVisible = hasElement ? Visibility.Visible : Visibility.Hidden,
                IsProductImageVisible = isAdditionalElement ? Visibility.Hidden : Visibility.Visible,
                IsLinesVisible = isAdditionalElement ? Visibility.Visible : Visibility.Hidden,
                LinesSpacing = hasElement ? CalculateStyle.SetLineThickness(allElements.Count, elementIndex): new System.Windows.Thickness(30, 0, 0, 0),
                BrushColor = allElements?.Count > 0 ? grayColour : greenColour,
                HighlightButton = new RelayCommand(HighlightTypesInView, null),
                RevitElem = linkedElement,
                Product = product,
                Tag01 = tag01,
                Tag01Tooltip = tag01Tooltip,
                MultipleValues01 = multipleValues01,
                Tag02 = tag02,
                Tag02Tooltip = tag02Tooltip,
                MultipleValues02 = multipleValues02,
                Tag03 = tag03,
                Tag03Tooltip = tag03Tooltip,
                MultipleValues03 = multipleValues03,
                ButtonCommand = new RelayCommand(_ => OpenNewWindow(product, linkedElement), null)
            };

            return item;
        }

        /// <summary>
        /// Raises the event with the row's product and element plus the full RevitElements list.
        /// When the row has no element, RevitElement is null.
        /// </summary>
        private void OpenNewWindow(Product product, RevitElement revitElement)
        {
            OpenApplyMaterialsRequested?.Invoke(this, new OpenApplyMaterialsEventArgs
            {
                Product = product,
                RevitElement = revitElement,
                RevitElements = RevitElements
            });
        }

        /// <summary>
        /// The argument comes from the command parameter, so the binding must pass the row's
        /// RevitElem. A non-null value of any other type does nothing. The panel asks to close only
        /// after instances were highlighted.
        /// </summary>
        private void HighlightTypesInView(object revitElement)
        {
            if (revitElement == null)
            {
                MessageWindow.Show("This product doesn't have any elements linked", false);
                return;
            }

            if (revitElement is RevitElement revitElem) 
            {
                bool sucess = revitElem.HighlightAllInstances();
                if (!sucess)
                {
                    MessageWindow.Show("There are no instances in the current view", false);
                    return;
                }
                CloseRequested?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The schedule button reads SelectedCategory when it is clicked, not when the command is
        /// created. DropDownVisibility is left as Categories_CollectionChanged set it.
        /// </summary>
        private void UpdateUIVisibility()
        {
            if (Items.Count == 0)
            {
            
                TextMessage = "Add products to your Daldavel Schedule to see them here";
                EmptySchedulesVisibility = Visibility.Visible;
                EmptyButtonText = "Daldavel Schedule";
                EmptyButtonCommand = new RelayCommand(_ =>
                {
                    Startup.DaldavelService.OpenScheduleOnline(selectedProjectId, SelectedCategory.ScheduleId);
                }, null);
            }
            else
            {
                EmptySchedulesVisibility = Visibility.Collapsed;
            }
        }

       
        /// <summary>
        /// Anything that is not an ItemModel is hidden. The search matches the full company and
        /// product text and the element's display text. Rows styled as below rows have their
        /// company and product fields blanked, so those rows match only through ButtonText.
        /// </summary>
        private bool FilterItems(object obj)
        {
            // Local helper to evaluate a tag's filter against an item value
            bool Passes(TagColumn tag, string value)
            {
                if (!HasFilter(tag)) return true;   // no filter on this tag → pass

                var filters = _activeFilters[tag];
                // Treat null/whitespace as empty string for matching
                var v = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();

                // A row passes a column if any one of its entries matches. The whole trimmed value
                // is compared, so "Oak, Ash" passes an exact "oak, ash" or a wildcard "Oak" but
                // not an exact "Oak". An empty value fails every entry, because SetTagFilter keeps
                // only non-blank values.
                foreach (var (filterValue, isWildcard) in filters)
                {
                    if (isWildcard)
                    {
                        if (v?.IndexOf(filterValue, StringComparison.OrdinalIgnoreCase) >= 0)
                            return true;
                    }
                    else
                    {
                        if (string.Equals(v, filterValue, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
                return false;
            }

            // Search over top-level fields
            if (obj is not ItemModel item)
                return false;

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                var search = SearchText;
                var matchesSearch =
                    (!string.IsNullOrEmpty(item.CompanyNameTooltip) && item.CompanyNameTooltip.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (!string.IsNullOrEmpty(item.ProductNameTooltip)  && item.ProductNameTooltip.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (!string.IsNullOrEmpty(item.ButtonText)          && item.ButtonText.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0);
                if (!matchesSearch) return false;
            }

            // AND across tags
            if (!Passes(TagColumn.Tag01, item.Tag01Tooltip)) return false;
            if (!Passes(TagColumn.Tag02, item.Tag02Tooltip)) return false;
            if (!Passes(TagColumn.Tag03, item.Tag03Tooltip)) return false;

            return true;
        }

        /// <summary>
        /// Works on the view, so only rows that pass the filter, in sorted order, are grouped by
        /// (ProductId, scheduleRowId). GroupBy keeps the order of first appearance, so a group's
        /// first visible row becomes its top row. With rows A, B and C where A is filtered out, B
        /// gets the image and names and C is indented with SetLineThickness(2, 1).
        /// </summary>
        private void UpdateVisibleItemGroups()
        {
            if (ItemsView == null) return;
            var items = ItemsView.Cast<ItemModel>().ToList();
            // With nothing visible it returns before the reset loop, so hidden rows keep their
            // previous styling.
            if (items.Count == 0) return;

            var groups = items
                .Where(i => i.Product != null)
                .GroupBy(i => (i.Product!.ProductId, i.Product.scheduleRowId));

            // Receives every row of every visible group, top or not. The loop at the end therefore
            // touches only rows outside the view or rows without a product.
            var topRows = new HashSet<ItemModel>();

            foreach (var group in groups)
            {
                int indexInGroup = 0;
                var groupLines = group.ToList();
                var totalLines = groupLines.Count;

                foreach (var lines in groupLines)
                {
                    topRows.Add(lines);

                    // The top row gets its company and product names back from Product, cut to 40
                    // as in CreateItemModel, because it may have been built as an additional row
                    // with those fields blank.
                    if (indexInGroup == 0)
                    {
                        // top row
                        if (lines.IsProductImageVisible != Visibility.Visible)
                            lines.IsProductImageVisible = Visibility.Visible;

                        if (lines.IsLinesVisible != Visibility.Hidden)
                            lines.IsLinesVisible = Visibility.Hidden;



                        var company = lines.Product?.companyName ?? string.Empty;
                        var companyDisplay = (StringManipulation.TrimSmart(company, 40) ?? string.Empty);
                        var product = lines.Product?.Name ?? string.Empty;
                        var productDisplay = (StringManipulation.TrimSmart(product, 40) ?? string.Empty);

                        // Each field is set only when it differs, so unchanged rows are not
                        // reassigned on every refresh.
                        if (lines.CompanyNameTooltip != company)
                            lines.CompanyNameTooltip = company;

                        if (lines.CompanyName != companyDisplay)
                            lines.CompanyName = companyDisplay;
                        if (lines.ProductNameTooltip != product)
                            lines.ProductNameTooltip = product;

                        if (lines.ProductName != productDisplay)
                            lines.ProductName = productDisplay;


                    }
                    else
                    {
                        // below rows
                        if (lines.IsProductImageVisible != Visibility.Hidden)
                            lines.IsProductImageVisible = Visibility.Hidden;

                        if (lines.IsLinesVisible != Visibility.Visible)
                            lines.IsLinesVisible = Visibility.Visible;

                        if (lines.CompanyNameTooltip != string.Empty)
                            lines.CompanyNameTooltip = string.Empty;

                        if (lines.CompanyName != string.Empty)
                            lines.CompanyName = string.Empty;

                        if (lines.ProductNameTooltip != string.Empty)
                            lines.ProductNameTooltip = string.Empty;

                        if (lines.ProductName != string.Empty)
                            lines.ProductName = string.Empty;

                        var thickness = CalculateStyle.SetLineThickness(totalLines, indexInGroup);

                        if (lines.LinesSpacing != thickness)
                            lines.LinesSpacing = thickness;
                    }

                    indexInGroup++;
                }
            }

            // Safety: anything visible but not in the computed group, reset to child row(visual)
            foreach (var it in Items)
            {
                // Rows outside the view get child styling and the 30-unit indent. A row that
                // reappears after a filter change is restyled by the next call according to its
                // position.
                if (topRows.Contains(it)) continue;

                if (it.IsProductImageVisible != Visibility.Hidden)
                    it.IsProductImageVisible = Visibility.Hidden;

                if (it.IsLinesVisible != Visibility.Visible)
                    it.IsLinesVisible = Visibility.Visible;

                if (it.CompanyNameTooltip != string.Empty)
                    it.CompanyNameTooltip = string.Empty;

                if (it.CompanyName != string.Empty)
                    it.CompanyName = string.Empty;

                if (it.ProductNameTooltip != string.Empty)
                    it.ProductNameTooltip = string.Empty;

                if (it.ProductName != string.Empty)
                    it.ProductName = string.Empty;

                var thickness = new Thickness(30, 0, 0, 0);
                    
                if (it.LinesSpacing != thickness)
                    it.LinesSpacing = thickness;
            }
        }


        /// <summary>
        /// Works like UpdateSelectedTagHeaders but keeps the current headers, tests each slot by
        /// its tooltip text, and blanks the slot on rows with no linked element. It leaves the
        /// MultipleValues flags as they were.
        /// </summary>
        public void ReprocessItemsWithNewTagHeaders()
        {
            if (Items == null || !Items.Any())
                return;
            UpdateTagHeaderVisibilities();

            foreach (var item in Items)
            {
                var revitElement = item.RevitElem;
                var listElements = new List<RevitElement> { revitElement };

                // Process Tag01
                if (!string.IsNullOrEmpty(TagHeaderObject.Tag01HeaderTooltip))
                {
                    if (revitElement != null)
                    {
                        var tagResult = TagProcessing.GetTagContentCustom(TagHeaderObject.Tag01HeaderTooltip, listElements, customProperties, item.Product);

                        var tag = tagResult.Item1;
                        // Display and tooltip come from the same text; only the display is
                        // shortened.
                        var tagTooltip = tagResult.Item1;

                        item.Tag01 = tag.TrimSmart(13);
                        item.Tag01Tooltip = tagTooltip;
                    }
                    else
                    {
                        item.Tag01 = string.Empty;
                        item.Tag01Tooltip = string.Empty;
                    }
                }
                else
                {
                    item.Tag01 = string.Empty;
                    item.Tag01Tooltip = string.Empty;
                }

                // Process Tag02
                if (!string.IsNullOrEmpty(TagHeaderObject.Tag02HeaderTooltip))
                {
                    if (revitElement != null)
                    {
                        var tagResult = TagProcessing.GetTagContentCustom(TagHeaderObject.Tag02HeaderTooltip, listElements, customProperties, item.Product);

                        var tag = tagResult.Item1;
                        var tagTooltip = tagResult.Item1;

                        item.Tag02 = tag.TrimSmart(13);
                        item.Tag02Tooltip = tagTooltip;
                    }
                    else
                    {
                        item.Tag02 = string.Empty;
                        item.Tag02Tooltip = string.Empty;
                    }
                }
                else
                {
                    item.Tag02 = string.Empty;
                    item.Tag02Tooltip = string.Empty;
                }

                // Process Tag03
                if (!string.IsNullOrEmpty(TagHeaderObject.Tag03HeaderTooltip))
                {
                    if (revitElement != null)
                    {
                        var tagResult = TagProcessing.GetTagContentCustom(TagHeaderObject.Tag03HeaderTooltip, listElements, customProperties, item.Product);

                        var tag = tagResult.Item1;
                        var tagTooltip = tagResult.Item1;

                        item.Tag03 = tag.TrimSmart(13);
                        item.Tag03Tooltip = tagTooltip;
                    }
                    else
                    {
                        item.Tag03 = string.Empty;
                        item.Tag03Tooltip = string.Empty;
                    }
                }
                else
                {
                    item.Tag03 = string.Empty;
                    item.Tag03Tooltip = string.Empty;
                }
            }
            OnPropertyChanged(nameof(Items));
            // The option lists are rebuilt unchecked below, so the filters they held go too.
            foreach (var key in _activeFilters.Keys.ToList())
                _activeFilters[key].Clear();
            ItemsView?.Refresh();
            UpdateVisibleItemGroups();
            UpdateUniqueTags();
        }
        
        /// <summary>
        /// Unchecks every option and empties the filters and the search box. Setting SearchText to
        /// "" refreshes on its own only when the text was not already empty: the first call turns
        /// null into "" and refreshes, later calls do not. The explicit refresh below covers that
        /// case.
        /// </summary>
        public void ClearAllTagFilters()
        {
            ClearSelectionsForTag(TagColumn.Tag01);
            ClearSelectionsForTag(TagColumn.Tag02);
            ClearSelectionsForTag(TagColumn.Tag03);
            // Also clear any internal active filter state
            foreach (var key in _activeFilters.Keys.ToList())
                _activeFilters[key].Clear();

            // Clear the search box as well
            SearchText = "";

            ItemsView?.Refresh();
            UpdateVisibleItemGroups();
            UpdateEmptyStateAfterFilter();
            OnPropertyChanged(nameof(Tag01CheckedCount));
            OnPropertyChanged(nameof(Tag02CheckedCount));
            OnPropertyChanged(nameof(Tag03CheckedCount));
            OnPropertyChanged(nameof(Tag01CountVisibility));
            OnPropertyChanged(nameof(Tag02CountVisibility));
            OnPropertyChanged(nameof(Tag03CountVisibility));
        }
        /// <summary>
        /// Replaces the column's filter values rather than adding to them. Each value is trimmed
        /// and blank or null ones are dropped, so [(" Oak ", false), ("  ", true)] becomes [("Oak",
        /// false)], and a null or empty list removes the column's filter. The checkboxes are not
        /// touched.
        /// </summary>
        public void SetTagFilter(TagColumn tag, List<(string value, bool isWildcard)> values)
        {
            // None clears every column and the search text, not a single column.
            if (tag == TagColumn.None)
            {
                ClearAllTagFilters();
                return;
            }
            // Any tag other than None must be one of the three dictionary keys, or the indexer
            // throws KeyNotFoundException.
            var list = _activeFilters[tag];
            list.Clear();
            if (values != null)
            {
                foreach (var v in values)
                {
                    var trimmed = v.value?.Trim();
                    if (!string.IsNullOrWhiteSpace(trimmed))
                        list.Add((trimmed, v.isWildcard));
                }
            }
            ItemsView?.Refresh();
            UpdateVisibleItemGroups();
            UpdateEmptyStateAfterFilter();
            
        }
        private bool HasFilter(TagColumn tag)
            => _activeFilters.TryGetValue(tag, out var list) && list != null && list.Count > 0;

        // Apply sorting for the Schedule
        public void ApplySort(TagColumn tag, bool ascending = true)
        {
            // The group tables are rebuilt on each sort from the current Items and the chosen
            // column, so the comparer works from tables that match the rows and column being
            // sorted.
            if (ItemsView == null) return;

            // Ensure group order and first item per group are known
            ComputeGroupOrder();
            ComputeSortKeys(tag);

            // Sort descriptions are removed so they do not combine with the custom comparer. The
            // default view of an ObservableCollection is a ListCollectionView, so the custom sort
            // is normally installed.
            ItemsView.SortDescriptions.Clear();
            var lcv = ItemsView as ListCollectionView;
            if (lcv != null)
            {
                // The comparer receives this view model along with the column and direction. The
                // internal accessors below read the tables just built.
                lcv.CustomSort = new ScheduleInGroupComparer(this, tag, ascending);
            }

            ItemsView.Refresh();
            UpdateVisibleItemGroups();
            UpdateEmptyStateAfterFilter();
        }

        /// <summary>
        /// Walks Items, not the view, so filtered-out rows still decide a group's rank. For rows
        /// P1, P2, P1 with the same scheduleRowId per product, P1 ranks 0, P2 ranks 1, and the rows
        /// get in-group indices 0, 0 and 1. Rows without a product are left out of both tables.
        /// </summary>
        private void ComputeGroupOrder()
        {
            _groupOrder = new Dictionary<Tuple<string, string>, int>();
            _itemOriginalIndices = new Dictionary<ItemModel, int>();

            // First pass: find first item of each group
            var groupFirstItem = new Dictionary<Tuple<string, string>, ItemModel>();
            var groupCounters = new Dictionary<Tuple<string, string>, int>();

            int orderCounter = 0;
            foreach (var it in Items)
            {
                if (it.Product != null)
                {
                    var key = Tuple.Create(it.Product.ProductId, it.Product.scheduleRowId);
                    if (!groupFirstItem.ContainsKey(key))
                    {
                        groupFirstItem[key] = it;
                        _groupOrder[key] = orderCounter++;
                        groupCounters[key] = 0;
                    }

                    // Track original index within this group
                    _itemOriginalIndices[it] = groupCounters[key];
                    groupCounters[key]++;
                }
            }
        }

        /// <summary>
        /// Each group's key comes from its first row in Items and uses the shortened display text,
        /// not the full tooltip, so values that differ only past the cut can compare equal.
        /// </summary>
        private void ComputeSortKeys(TagColumn tag)
        {
            _groupSortKeys = new Dictionary<Tuple<string, string>, string>();

            // Find first item of each group
            var groupFirstItem = new Dictionary<Tuple<string, string>, ItemModel>();
            foreach (var it in Items)
            {
                if (it.Product != null)
                {
                    var key = Tuple.Create(it.Product.ProductId, it.Product.scheduleRowId);
                    if (!groupFirstItem.ContainsKey(key))
                    {
                        groupFirstItem[key] = it;
                        var sortKey = GetTagValueForSort(it, tag);
                        _groupSortKeys[key] = sortKey;
                    }
                }
            }
        }

        /// <summary>
        /// A slot without a header holds "-" from CreateItemModel or empty text after reprocessing,
        /// and that text is what gets sorted.
        /// </summary>
        private static string GetTagValueForSort(ItemModel it, TagColumn tag)
        {
            if (it == null) return string.Empty;
            return tag switch
            {
                TagColumn.Tag01 => (it.Tag01 ?? string.Empty).Trim(),
                TagColumn.Tag02 => (it.Tag02 ?? string.Empty).Trim(),
                TagColumn.Tag03 => (it.Tag03 ?? string.Empty).Trim(),
                _ => string.Empty
            };
        }


        /// <summary>
        /// int.MaxValue means no group: either a row without a product or one not present at the
        /// last ComputeGroupOrder. The table is built here only if it was never built.
        /// </summary>
        internal int GetGroupIndex(ItemModel it)
        {
            if (it == null || it.Product == null) return int.MaxValue;
            var key = Tuple.Create(it.Product.ProductId, it.Product.scheduleRowId);
            if (_groupOrder == null) ComputeGroupOrder();
            return _groupOrder.TryGetValue(key, out var idx) ? idx : int.MaxValue;
        }

        internal string GetGroupSortKey(ItemModel it, TagColumn tag)
        {
            if (it == null || it.Product == null) return string.Empty;
            var key = Tuple.Create(it.Product.ProductId, it.Product.scheduleRowId);
            // When built here, the keys use the tag of this first call. Later calls with another
            // tag reuse those keys until ApplySort rebuilds them.
            if (_groupSortKeys == null) ComputeSortKeys(tag);
            return _groupSortKeys.TryGetValue(key, out var sortKey) ? sortKey : string.Empty;
        }

        /// <summary>
        /// Unlike the two accessors above, this one never builds its table, so it returns
        /// int.MaxValue until ComputeGroupOrder has run.
        /// </summary>
        internal int GetItemOriginalIndex(ItemModel it)
        {
            if (it == null || _itemOriginalIndices == null) return int.MaxValue;
            return _itemOriginalIndices.TryGetValue(it, out var idx) ? idx : int.MaxValue;
        }

        /// <summary>
        /// None and any other value touch no option list, and the ContainsKey check keeps them from
        /// throwing. The whole view refreshes even when only one column was cleared.
        /// </summary>
        public void ClearSelectionsForTag(TagColumn tag)
        {
            switch (tag)
            {
                case TagColumn.Tag01:
                    if (Tag01Elements != null)
                        foreach (var item in Tag01Elements) item.IsChecked = false;
                    break;
                case TagColumn.Tag02:
                    if (Tag02Elements != null)
                        foreach (var item in Tag02Elements) item.IsChecked = false;
                    break;
                case TagColumn.Tag03:
                    if (Tag03Elements != null)
                        foreach (var item in Tag03Elements) item.IsChecked = false;
                    break;
            }
            // Also clear internal active filters
            if (_activeFilters.ContainsKey(tag))
                _activeFilters[tag].Clear();

            ItemsView?.Refresh();
            UpdateVisibleItemGroups();
            OnPropertyChanged(nameof(Tag01CheckedCount));
            OnPropertyChanged(nameof(Tag02CheckedCount));
            OnPropertyChanged(nameof(Tag03CheckedCount));
            OnPropertyChanged(nameof(Tag01CountVisibility));
            OnPropertyChanged(nameof(Tag02CountVisibility));
            OnPropertyChanged(nameof(Tag03CountVisibility));
        }

        /// <summary>
        /// IsFilterResultEmpty needs at least one row, so with no rows nothing changes here and the
        /// message from UpdateUIVisibility stays.
        /// </summary>
        private void UpdateEmptyStateAfterFilter()
        {
            // Decide empty vs non-empty suggestion based on filtered results
            if (IsFilterResultEmpty)
            {
                EmptySchedulesVisibility = Visibility.Visible;
                TextMessage = "No items match your filters";
                EmptyButtonText = "Clear Filters";
                EmptyButtonCommand = new RelayCommand(_ => ClearAllTagFilters(), null);
            }
            else if (Items != null && Items.Any())
            {
                EmptySchedulesVisibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Hidden, unlike Collapsed, keeps the column's space in the layout while its header is
        /// unset.
        /// </summary>
        private void UpdateTagHeaderVisibilities()
        {
            Tag01Visibility = string.IsNullOrEmpty(TagHeaderObject.Tag01Header) ? Visibility.Hidden : Visibility.Visible;
            Tag02Visibility = string.IsNullOrEmpty(TagHeaderObject.Tag02Header) ? Visibility.Hidden : Visibility.Visible;
            Tag03Visibility = string.IsNullOrEmpty(TagHeaderObject.Tag03Header) ? Visibility.Hidden : Visibility.Visible;
        }

        private Visibility tag01Visibility;
        public Visibility Tag01Visibility
        {
            get => tag01Visibility;
            // The setter is private and raises the change only when the value actually changes.
            private set
            {
                if (tag01Visibility != value)
                {
                    tag01Visibility = value;
                    OnPropertyChanged(nameof(Tag01Visibility));
                }
            }
        }

        private Visibility tag02Visibility;
        public Visibility Tag02Visibility
        {
            get => tag02Visibility;
            private set
            {
                if (tag02Visibility != value)
                {
                    tag02Visibility = value;
                    OnPropertyChanged(nameof(Tag02Visibility));
                }
            }
        }

        private Visibility tag03Visibility;
        public Visibility Tag03Visibility
        {
            get => tag03Visibility;
            private set
            {
                if (tag03Visibility != value)
                {
                    tag03Visibility = value;
                    OnPropertyChanged(nameof(Tag03Visibility));
                }
            }
        }

        /// <summary>
        /// Enumerates the view on every read. With no rows it is false, so an empty schedule is not
        /// reported as a filter miss.
        /// </summary>
        public bool IsFilterResultEmpty
            => Items != null
               && Items.Count > 0
               && ItemsView != null
               && !ItemsView.Cast<object>().Any();
    }
}
