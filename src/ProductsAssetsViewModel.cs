/*
 * Backs a WPF dialog that lists schedule products for the Revit elements being edited and lets the
 * user assign one product to them. On construction and on RefreshData it pushes each product onto
 * the Revit elements that share its schedule row id, then loads the schedule categories; picking a
 * category rebuilds the Items rows. Items is shown through a collection view whose filter combines
 * the search text with per-tag value filters, and ApplySort installs a comparer that keeps all
 * rows of a product and schedule row together. After every refresh, UpdateVisibleItemGroups shows
 * the image and names only on the first visible row of each group. SelectCommand moves the
 * selected Revit elements between SelectedElements and UnSelectedElements as rows are assigned and
 * unassigned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using ObveRa.Common.Forms.ViewModels;
using ObveRa.Common.Models;
using ObveRa.Common.ScheduleView;
using ObveRa.Common.Utils;

namespace ObveRa.Common
{
    /// <summary>
    /// Represents the view model for the products and assets dialog, including filtering, sorting, and tag management functionality.
    /// </summary>
    public class ProductsAssetsViewModel : ViewModelBase
    {
        /// <summary>
        /// The elements a product gets assigned to: a family selection is expanded into its types
        /// in the constructor, and AddToSelected and AddToUnselected move exactly these.
        /// </summary>
        private List<RevitElement> selectedRevitElements;
        private Forms.ViewModels.ScheduleViewModel.PreviewItems previewItem;

        // CRITICAL: Sentinel must NOT be a real category ID
        private const string SelectAllCategoryId = "__ALL__";
        private const string SelectAllCategoryName = "Select All";
        private PreviewSelection previewSelect;
        private SolidColorBrush darkBackgroundColour;
        private SolidColorBrush dimmGray;
        /// <summary>
        /// SelectedElements and UnSelectedElements are mutually exclusive. AddToSelected and
        /// AddToUnselected each remove from one list before adding to the other.
        /// </summary>
        private ObservableCollection<RevitElement> selectedElements;
        private ObservableCollection<RevitElement> unSelectedElements;
        /// <summary>
        /// Compared by scheduleRowId in CreateItemModel to decide which row starts out assigned
        /// (gray, "Unselect"). It must be set before any rows are built.
        /// </summary>
        private Product selectedProduct;
        private ObservableCollection<DaldavelCategory> categories;
        private DaldavelCategory selectedCategory;
        private string selectedProjectId;
        private string version;
        private string textMessage;
        private Visibility dropDownVisibility;
        private Visibility emptySchedulesVisibility = Visibility.Hidden;
        private ICommand emptyButtonCommand;
        private DaldavelCategory currentCategory;
        private SolidColorBrush greenColour;
        private SolidColorBrush grayColour;
        private string emptyButtonText;
        private string syncTime;
        private SortedItem sortedItem;
        private Forms.ViewModels.ScheduleViewModel.TagHeaderObject tagHeaderObject;
        /// <summary>
        /// Schedule custom columns. Their names feed AvailableTagHeaders, and GetTagProperty and
        /// getColumnByName pick the Tag01 to Tag03 columns from them.
        /// </summary>
        public List<ScheduleCustomColumn> customProperties;

        private bool _canCloseWindow;
        private ObservableCollection<string> availableTagHeaders;
        private ICommand reprocessItemsCommand;

        // Group-based ordering helpers
        //Dictionary<ProductuID+ScheduleRowID, first-seen index>   compute in each changed sort
        private Dictionary<Tuple<string, string>, int> _groupOrder;
        //Dictionary<ProductuID+ScheduleRowID, Sort Value>  compute in each changed sort
        private Dictionary<Tuple<string, string>, string> _groupSortValue;

        private string searchText;

        /// <summary>
        /// The caption a row's button shows. "Unselect" marks the row that is currently assigned,
        /// which is how SelectCommand finds it.
        /// </summary>
        private const string SelectState = "Select";
        private const string UnselectState = "Unselect";


        /// <summary>
        /// Every element passed in; families are flattened into their types only inside
        /// UpdateProductsAnRevitElements.
        /// </summary>
        public List<RevitElement> RevitElements { get; private set; }

        /// <summary>
        /// All products of the project. LoadItems filters them by category, and
        /// UpdateProductsAnRevitElements matches them to elements by schedule row id.
        /// </summary>
        public List<Product> DaldavelProducts { get; set; }

        // Store per-tag values for universal filter-on-select
        private readonly Dictionary<TagColumn, List<(string Value, bool IsContains)>> _activeFilters =
            new Dictionary<TagColumn, List<(string, bool)>>
            {
                { TagColumn.Tag01, new List<(string, bool)>() },
                { TagColumn.Tag02, new List<(string, bool)>() },
                { TagColumn.Tag03, new List<(string, bool)>() },
            };

        /// <summary>
        /// Only GreenColour and SecondaryGray have fallback brushes; the two background brushes are
        /// read from the dictionary without a Contains check. The order of the steps below matters:
        /// TagHeaderObject, AvailableTagHeaders, Items and SelectedProduct must all exist before
        /// UpdateProductsAnRevitElements runs, because it fills the tag headers and builds the
        /// rows.
        /// </summary>
        public ProductsAssetsViewModel(string selectedProjectId, ResourceDictionary dictionary, RevitElement selectedElm, List<RevitElement> existingRevitElements, List<Product> products, List<ScheduleCustomColumn> customProp, Product selProduct = null)
        {
            greenColour = dictionary.Contains("GreenColour") ? (SolidColorBrush)dictionary["GreenColour"] : new SolidColorBrush(Colors.Green);
            grayColour = dictionary.Contains("SecondaryGray") ? (SolidColorBrush)dictionary["SecondaryGray"] : new SolidColorBrush(Colors.Gray);
            darkBackgroundColour = (SolidColorBrush)dictionary["TerciaryBackgroundColor"];
            dimmGray = (SolidColorBrush)dictionary["BackgroundColor"];
            this.DaldavelProducts = products;
            this.customProperties = customProp;

            // Created before any sort or tag work so that bindings never see a null SortedItem or
            // TagHeaderObject.
            SortedItem = new SortedItem();

            TagHeaderObject = new Forms.ViewModels.ScheduleViewModel.TagHeaderObject();

            // The selection lists start empty. The first SelectCommand moves elements into
            // SelectedElements.
            selectedRevitElements = new List<RevitElement>();
            SelectedElements = new ObservableCollection<RevitElement>();
            unSelectedElements = new ObservableCollection<RevitElement>();

            RevitElements = existingRevitElements;

            // A family selection is expanded into its types below, so assigning a product covers
            // every type; any other element is added on its own.
            PreviewItem = Forms.ViewModels.ScheduleViewModel.PreviewItemsFactory.GeneratePreview(selectedElm);
            if (selectedElm.ElementType == RevitElementType.Family)
            {
                RevitFamily family = selectedElm as RevitFamily;
                foreach (RevitType type in family.RevitTypes)
                {
                    selectedRevitElements.Add(type);
                }
            }
            else
            {
                selectedRevitElements.Add(selectedElm);
            }

            // The preview gets the original element, not the expanded list, together with all
            // products and the two background brushes.
            PreviewSelect = PreviewSelectionFactory.GeneratePreview(selectedElm, products, darkBackgroundColour, dimmGray);

            // Set the selected product after assignations
            this.SelectedProduct = selProduct;

            // Replaced wholesale by LoadCategories once the fetch completes; until then the
            // dropdown binds to this empty collection.
            categories = new ObservableCollection<DaldavelCategory>();
            version = ConfigurationManager.VersionEnvironment;

            // The Items setter also creates ItemsView and installs FilterItems. LoadItems clears
            // this collection, so it has to exist before UpdateProductsAnRevitElements.
            Items = new ObservableCollection<ItemModel>();
            this.selectedProjectId = selectedProjectId;
            // GetCustomCategories clears and refills this collection, so it must be created before
            // the call below.
            AvailableTagHeaders = new ObservableCollection<string>();
            // The command parameter is ignored; every execution rebuilds the tag cells from the
            // current header choices.
            ReprocessItemsCommand = new RelayCommand(_ =>
            {
                ReprocessItemsWithNewTagHeaders();
            });

            // Applies products to elements and builds the rows first; LoadCategories then runs
            // without being awaited, and when its fetch completes it selects a category, which
            // loads the rows again.
            UpdateProductsAnRevitElements(selectedProjectId);
            LoadCategories(selectedProjectId);

            // SyncTime shows when the data was last pulled, and RefreshData updates it the same
            // way.
            SyncTime = EpochHelper.GetElapsedSinceEpoch();
            // UpdateProductsAnRevitElements has already set this to true above, so resetting it
            // here must stay last in the constructor.
            CanCloseWindow = false; //Hides until bubbles up from Apply Material to Launcher
        }


        //Tag Filtering Trigger
        public void SetTagFilter(TagColumn tag, List<(string Value, bool IsContains)> values)
        {
            // Called by a tag dropdown with its checked values. TagColumn.None stands for "Select
            // All" being unchecked and wipes every tag filter and the search text, not only one
            // column.
            if (tag == TagColumn.None)
            {
                // User unchecked "Select All" → clear everything
                ClearAllTagFilters();
                return;
            }

            // Only reset filters on the tag being updated
            var filter = _activeFilters[tag];
            // Replaces this column's list in place, so the other two columns keep their filters.
            // For example, values [(" Oak ", false), ("  ", true)] store only ("Oak", false):
            // entries are trimmed, and blank or null values are dropped.
            filter.Clear();

            // A null values list just clears this column's filter, which then lets every row
            // through for this tag.
            if (values != null)
            {
                foreach (var fv in values)
                {
                    var v = fv.Value?.Trim();
                    if (!string.IsNullOrWhiteSpace(v))
                        filter.Add((v, fv.IsContains));
                }
            }

            // The view is refreshed first so that UpdateVisibleItemGroups and the empty-state
            // check both work on the newly filtered rows.
            ItemsView?.Refresh();
            UpdateVisibleItemGroups();
            UpdateEmptyStateAfterFilter();
        }

        /// <summary>
        /// Resets every filter source: the checkboxes of the three dropdowns, the stored filter
        /// values and the search text. It then refreshes the view and raises the count badges so
        /// they drop to zero.
        /// </summary>
        public void ClearAllTagFilters()
        {
            // Uncheck the on-screen items
            ClearSelectionsForTag(TagColumn.Tag01);
            ClearSelectionsForTag(TagColumn.Tag02);
            ClearSelectionsForTag(TagColumn.Tag03);

            // Clear the filter state
            foreach (var key in _activeFilters.Keys.ToList())
                _activeFilters[key].Clear();

            // Setting SearchText also refreshes the view and regroups the rows, so the refresh
            // below runs one more time after all filters are empty.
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



        //Helper Functions for Sort
        // Group on the same ProductId + ScheduleRowId pair
        private Tuple<string, string> GetGroupKey(ItemModel it)
        {
            // A row with no product has no group. The comparer and GetGroupIndex push such rows to
            // the bottom.
            if (it?.Product == null) return null;
            return Tuple.Create(it.Product.ProductId, it.Product.scheduleRowId);
        }
        // Records the first-seen order of each group in Items
        private void ComputeGroupOrder()
        {
            // Rebuilt from scratch on every call, so it follows the current Items order. For
            // example, rows A1, B1, A2 give A→0 and B→1, because A2 joins the index A already has.
            _groupOrder = new Dictionary<Tuple<string, string>, int>();
            int idx = 0;
            foreach (var it in Items)
            {
                var key = GetGroupKey(it);
                if (key != null && !_groupOrder.ContainsKey(key))
                    _groupOrder[key] = idx++;
            }
        }
        // For each group, capture the chosen tag value as a string.
        private void ComputeGroupSortValues(TagColumn tag)
        {
            // Only the first row of each group is read, so all rows of one product share one sort
            // value. That keeps a group together when it is sorted.
            _groupSortValue = new Dictionary<Tuple<string, string>, string>();
            foreach (var it in Items)
            {
                var key = GetGroupKey(it);
                if (key == null || _groupSortValue.ContainsKey(key))
                    continue;

                string val;
                switch (tag)
                {
                    case TagColumn.Tag01: val = it.Tag01Tooltip ?? ""; break;
                    case TagColumn.Tag02: val = it.Tag02Tooltip ?? ""; break;
                    case TagColumn.Tag03: val = it.Tag03Tooltip ?? ""; break;
                    // With no tag column, such as TagColumn.None, the key is company and product
                    // name. A null company gives " Chair", which the Trim below turns into
                    // "Chair".
                    default:
                        // fallback if you ever pass a default/none
                        val = (it.Product?.companyName + " " + it.Product?.Name);
                        break;
                }
                // normalize
                _groupSortValue[key] = (val ?? "").Trim();
            }
        }
        // Look up that group’s index, and stick any weird case at the bottom
        internal int GetGroupIndex(ItemModel it)
        {
            // Used by the comparer as the tie-breaker. A row without a group, or with a group that
            // is missing from the map, returns int.MaxValue and sorts last.
            var key = GetGroupKey(it);
            if (key == null)
                return int.MaxValue;                    
            // Built on first use if ApplySort has not run yet; ApplySort always rebuilds it.
            if (_groupOrder == null)
                ComputeGroupOrder();

            if (_groupOrder.TryGetValue(key, out int idx))
                return idx;
            return int.MaxValue;                        
        }
        /// <summary>
        /// Sorts the rows by the values of one tag column while keeping each product group
        /// together. Both lookup maps are rebuilt first, because rows may have been added or
        /// changed since the last sort.
        /// </summary>
        public void ApplySort(TagColumn tag, bool ascending = true)
        {
            if (ItemsView == null) return;

            // 1) Precompute group ordering AND group sort-values
            ComputeGroupOrder();
            ComputeGroupSortValues(tag);

            // Clearing the sort descriptions leaves only the custom comparer to order the view. If
            // the view is not a ListCollectionView, no comparer is set and the view is left
            // without a sort.
            ItemsView.SortDescriptions.Clear();

            var lcv = ItemsView as ListCollectionView;
            if (lcv != null)
                lcv.CustomSort = new ProductGroupComparer(this, ascending);


            // As with filtering, regrouping and the empty-state check run only after the refresh
            // has applied the new order.
            ItemsView.Refresh();
            UpdateVisibleItemGroups();
            UpdateEmptyStateAfterFilter();
        }


        /// <summary>
        /// The predicate of ItemsView. A row must match the search text and every tag column that
        /// has a filter; inside one column a single matching value is enough.
        /// </summary>
        private bool FilterItems(object obj)
        {
            // Example for a filter [("Oak", false), ("wood", true)]: "oak" passes by exact match,
            // "Walnut Wood" passes by contains, and "Steel" fails. An exact value is compared with
            // the whole tooltip, so "Oak, Ash" does not pass on ("Oak", false).
            bool Passes(TagColumn tag, string value)
            {
                if (!HasFilter(tag)) return true;

                var values = _activeFilters[tag];
                // A null or blank tooltip becomes "", which matches no exact value except "". No
                // stored needle is ever "", because SetTagFilter drops blanks.
                var val = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();

                foreach (var fv in values)
                {
                    var needle = fv.Value; // already Trim()'d when stored
                    if (fv.IsContains)
                    {
                        if (val.IndexOf(needle, StringComparison.OrdinalIgnoreCase) < 0)
                            continue; // no match for this filter → try next value
                        return true;  // matched one "contains" value → pass
                    }
                    else
                    {
                        if (string.Equals(val, needle, StringComparison.OrdinalIgnoreCase))
                            return true; // matched one exact value → pass
                    }
                }
                // Reached only when the column has a filter and none of its values matched.
                return false;
            }

            // Anything in the view that is not an ItemModel is hidden.
            if (!(obj is ItemModel item)) return false;

            // top search
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // The search looks for the trimmed text, ignoring case, in the company name or the
                // product name. For example, "cha" matches a product named "Chair".
                var q = SearchText.Trim();
                var inCompany = item.Product?.companyName?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
                var inName = item.Product?.Name?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
                if (!(inCompany || inName)) return false;
            }

            // The tag checks use the full tooltip text, not the shortened cell text.
            if (!Passes(TagColumn.Tag01, item.Tag01Tooltip)) return false;
            if (!Passes(TagColumn.Tag02, item.Tag02Tooltip)) return false;
            if (!Passes(TagColumn.Tag03, item.Tag03Tooltip)) return false;

            return true;
        }


        /// <summary>
        /// Runs the same loading sequence as the constructor: products onto elements and rows, then
        /// categories, then the sync time.
        /// </summary>
        public void RefreshData()
        {
            UpdateProductsAnRevitElements(selectedProjectId);
            LoadCategories(selectedProjectId);
            SyncTime = EpochHelper.GetElapsedSinceEpoch();
        }


        /* Properties */
        /// <summary>
        /// Stores the total elements of Revit selected
        /// </summary>
        public List<RevitElement> SelectedRevitElements
        {
            get { return selectedRevitElements; }
            // Setting the list also fills ParentName on every Type element from its family's name.
            // The new list is what AddToSelected and AddToUnselected move from then on.
            set
            {
                selectedRevitElements = value;
                foreach (var item in value)
                {
                    if (item.ElementType == RevitElementType.Type)
                    {
                        RevitType revitCurrentType = item as RevitType;
                        item.ParentName = revitCurrentType!.Family.Name;
                    }
                }
            }
        }

        /// <summary>
        /// Setting the selected category of the tab control
        /// </summary>
        public DaldavelCategory SelectedCategory
        {
            get { return selectedCategory; }
            // Setting a non-null category saves its id in the document under "SelectedSchedule",
            // clears all filters and rebuilds the rows. Null only updates the field and raises the
            // notification.
            set
            {
                selectedCategory = value;
                if (value != null)
                {
                    Startup.ProjectExtensibleStorage.SaveVariableToDocument("SelectedSchedule", value.CategoryId);
                    // Filters are cleared before the rows are rebuilt, so old filter values are
                    // never applied to the new category's options.
                    ClearAllTagFilters();
                    LoadItems(selectedProjectId);
                }
                OnPropertyChanged(nameof(SelectedCategory));
            }
        }


        /// <summary>
        /// Stores the list of categories
        /// </summary>
        public ObservableCollection<DaldavelCategory> Categories
        {
            get { return categories; }
            set
            {
                categories = value;
                OnPropertyChanged(nameof(Categories));
            }
        }

        /// <summary>
        /// Setting the visibility of the center message when is not empty
        /// </summary>
        public Visibility EmptySchedulesVisibility
        {
            get => emptySchedulesVisibility;
            set
            {
                emptySchedulesVisibility = value;
                OnPropertyChanged(nameof(EmptySchedulesVisibility));
            }
        }

        /// <summary>
        /// Setting the visibility of the drop down schedule value
        /// </summary>
        public Visibility DropDownVisibility
        {
            get => dropDownVisibility;
            set
            {
                dropDownVisibility = value;
                OnPropertyChanged(nameof(DropDownVisibility));
            }
        }

        /// <summary>
        /// Setting the message of the center view
        /// </summary>
        public string TextMessage
        {
            get => textMessage;
            set
            {
                textMessage = value;
                OnPropertyChanged(nameof(TextMessage));
            }
        }

        /// <summary>
        /// Indicates whether the window is ready to close (used for deferred close after applying products).
        /// </summary>
        public bool CanCloseWindow
        {
            get => _canCloseWindow;
            set
            {
                _canCloseWindow = value;
                OnPropertyChanged(nameof(CanCloseWindow));
            }
        }

                  

        // Event to notify Launcher to open ApplyMaterialsWindow and close this one
        public event EventHandler<OpenApplyMaterialsEventArgs> OpenApplyMaterialsRequested;

        // Event to notify Launcher to close the window after Apply button is clicked
        public event EventHandler CloseRequested;

        /// <summary>
        /// Called by the page once it has applied the selection: the page may close, and its host
        /// goes back to the Revit assets.
        /// </summary>
        public void SelectionApplied()
        {
            // Sets CanCloseWindow before raising CloseRequested, so handlers of the event already
            // see true.
            CanCloseWindow = true;
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Leaves the page without applying: its host goes back to the Revit assets.
        /// </summary>
        public void ReturnToRevitAssets()
        {
            // Hands the host the project id, the current product (null if none was chosen) and the
            // full, unflattened RevitElements list.
            OpenApplyMaterialsRequested?.Invoke(this, new OpenApplyMaterialsEventArgs { ProjectId = selectedProjectId, Product = SelectedProduct, RevitElements = RevitElements });
        }



        /// <summary>
        /// Setting the command for the empty button
        /// </summary>
        public ICommand EmptyButtonCommand
        {
            get { return emptyButtonCommand; }
            set
            {
                emptyButtonCommand = value;
                OnPropertyChanged(nameof(EmptyButtonCommand));
            }
        }

        /// <summary>
        /// Setting the app version
        /// </summary>
        public string Version
        {
            get => version;
            set
            {
                version = value;
                OnPropertyChanged(nameof(Version));
            }
        }

        /// <summary>
        /// Holds the value from EpochHelper.GetElapsedSinceEpoch, written by the constructor and by
        /// RefreshData.
        /// </summary>
        public string SyncTime
        {
            get => syncTime;
            set
            {
                syncTime = value;
                OnPropertyChanged(nameof(SyncTime));
            }
        }

        /// <summary>
        /// Setting the Daldavel schedule button command value
        /// </summary>
        public string EmptyButtonText
        {
            get { return emptyButtonText; }
            set
            {
                emptyButtonText = value;
                OnPropertyChanged(nameof(EmptyButtonText));
            }
        }




        public string SearchText
        {
            get => searchText;
            // Every change of the search text re-runs FilterItems at once, then regroups the rows
            // and updates the empty-state message.
            set { searchText = value; OnPropertyChanged(nameof(SearchText)); ItemsView?.Refresh(); UpdateVisibleItemGroups(); UpdateEmptyStateAfterFilter(); }
        }


        //Properties for drop down checklist count
        public int Tag01CheckedCount => Tag01Elements?.Count(ci => ci.IsChecked) ?? 0;
        /// <summary>
        /// The counts are computed on demand from the option lists. Nothing caches them, so they
        /// have to be re-announced whenever an IsChecked changes.
        /// </summary>
        public int Tag02CheckedCount => Tag02Elements?.Count(ci => ci.IsChecked) ?? 0;
        public int Tag03CheckedCount => Tag03Elements?.Count(ci => ci.IsChecked) ?? 0;

        /// <summary>
        /// The badge shows only when at least one option in that column is checked.
        /// </summary>
        public Visibility Tag01CountVisibility => Tag01CheckedCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility Tag02CountVisibility => Tag02CheckedCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility Tag03CountVisibility => Tag03CheckedCount > 0 ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Hooks every option so that checking or unchecking it updates the count badges. A null
        /// list is ignored.
        /// </summary>
        private void SubscribeCheckableItems(List<CheckableItem> items)
        {
            if (items == null) return;

            foreach (var ci in items)
            {
                // battle against double-subscription if the getter runs more than once:
                ci.PropertyChanged -= CheckableItem_PropertyChanged;
                ci.PropertyChanged += CheckableItem_PropertyChanged;
            }
        }

        /// <summary>
        /// It does not tell which column the option belongs to, so it raises the counts and badges
        /// of all three columns.
        /// </summary>
        private void CheckableItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CheckableItem.IsChecked))
            {
                OnPropertyChanged(nameof(Tag01CheckedCount));
                OnPropertyChanged(nameof(Tag02CheckedCount));
                OnPropertyChanged(nameof(Tag03CheckedCount));
                OnPropertyChanged(nameof(Tag01CountVisibility));
                OnPropertyChanged(nameof(Tag02CountVisibility));
                OnPropertyChanged(nameof(Tag03CountVisibility));
            }
        }

        private List<CheckableItem> tag01Elements;
        /// <summary>
        /// Each new list is hooked for IsChecked changes, and its count and badge are raised at
        /// once, since a rebuilt list starts with nothing checked.
        /// </summary>
        public List<CheckableItem> Tag01Elements
        {
            get { return tag01Elements; }
            set
            {
                // The same setter pattern is used for Tag02Elements and Tag03Elements.
                tag01Elements = value;
                SubscribeCheckableItems(tag01Elements);
                OnPropertyChanged(nameof(Tag01Elements));        
                OnPropertyChanged(nameof(Tag01CheckedCount));
                OnPropertyChanged(nameof(Tag01CountVisibility));
            }
        }

        private List<CheckableItem> tag02Elements;
        public List<CheckableItem> Tag02Elements
        {
            get { return tag02Elements; }
            set
            {
                tag02Elements = value;
                SubscribeCheckableItems(tag02Elements);
                OnPropertyChanged(nameof(Tag02Elements));      
                OnPropertyChanged(nameof(Tag02CheckedCount));
                OnPropertyChanged(nameof(Tag02CountVisibility));
            }
        }

        private List<CheckableItem> tag03Elements;
        public List<CheckableItem> Tag03Elements
        {
            get { return tag03Elements; }
            set
            {
                tag03Elements = value;
                SubscribeCheckableItems(tag03Elements);
                OnPropertyChanged(nameof(Tag03Elements)); 
                OnPropertyChanged(nameof(Tag03CheckedCount)); 
                OnPropertyChanged(nameof(Tag03CountVisibility));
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

        public Forms.ViewModels.ScheduleViewModel.PreviewItems PreviewItem
        {
            get { return previewItem; }
            set
            {
                previewItem = value;
                OnPropertyChanged(nameof(PreviewItem));
            }
        }

        public ICommand ReprocessItemsCommand
        {
            get { return reprocessItemsCommand; }
            set { reprocessItemsCommand = value; OnPropertyChanged(nameof(ReprocessItemsCommand)); }
        }






        /// <summary>
        /// A tag column is shown only when its header text is non-empty. A slot whose column is
        /// null therefore collapses, provided TagHeaderObject gives an empty header for it.
        /// </summary>
        private void UpdateTagHeaderVisibilities()
        {
            Tag01Visibility = string.IsNullOrEmpty(TagHeaderObject.Tag01Header) ? Visibility.Collapsed : Visibility.Visible;
            Tag02Visibility = string.IsNullOrEmpty(TagHeaderObject.Tag02Header) ? Visibility.Collapsed : Visibility.Visible;
            Tag03Visibility = string.IsNullOrEmpty(TagHeaderObject.Tag03Header) ? Visibility.Collapsed : Visibility.Visible;
        }


        private Visibility tag01Visibility;
        public Visibility Tag01Visibility
        {
            get => tag01Visibility;
            private set
            {
                // Notifies only on a real change, so calling UpdateTagHeaderVisibilities again
                // with the same headers does not re-render anything.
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


        public PreviewSelection PreviewSelect
        {
            get { return previewSelect; }
            set
            {
                previewSelect = value;
                OnPropertyChanged(nameof(PreviewSelect));
            }
        }


        /// <summary>
        /// Returns true when items exist but the filtered view shows none.
        /// Ignores the initial empty state if no items exist yet.
        /// </summary>
        public bool IsFilterResultEmpty
        {
            get
            {
                // Enumerates the view, so it reflects the last Refresh. For example, 5 rows with
                // all of them filtered out gives true, while 0 rows gives false, which leaves the
                // "no products" message from UpdateUIVisibility in place.
                return Items != null
                    && Items.Count > 0
                    && ItemsView != null
                    && !ItemsView.Cast<object>().Any();
            }
        }





        /// <summary>
        /// Setting the selected Revit element items
        /// </summary>
        public ObservableCollection<RevitElement> SelectedElements
        {
            get { return selectedElements; }
            set
            {
                selectedElements = value;
                OnPropertyChanged(nameof(SelectedElements));
            }
        }

        /// <summary>
        /// Setting the unselected Revit element items
        /// </summary>
        public ObservableCollection<RevitElement> UnSelectedElements
        {
            get { return unSelectedElements; }
            set
            {
                unSelectedElements = value;
                OnPropertyChanged(nameof(UnSelectedElements));
            }
        }



        /// <summary>
        /// Setting the selected product
        /// </summary>
        public Product SelectedProduct
        {
            get { return selectedProduct; }
            // Raises no change notification. The value is read when rows are built and when the
            // host is asked to reopen Apply Materials.
            set { this.selectedProduct = value; }
        }

        public Forms.ViewModels.ScheduleViewModel.TagHeaderObject TagHeaderObject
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

        /// <summary>
        /// Stores the collectionview to be able to use sorting
        /// </summary>
        public ICollectionView ItemsView
        {
            // Set only by the Items setter. It is the default view of the current Items
            // collection, which is what the grid binds to.
            get => itemsView;
            set { itemsView = value; OnPropertyChanged(nameof(ItemsView)); }
        }

        private ICollectionView itemsView;

        private ObservableCollection<ItemModel> items;
        /// <summary>
        /// Setting the items to our table
        /// </summary>
        public ObservableCollection<ItemModel> Items
        {
            get { return items; }
            set
            {
                // A new collection gets its own default view with FilterItems installed. Clear and
                // Add on the same collection keep the existing view and filter.
                items = value;

                // Hook up a default view & filter:
                ItemsView = CollectionViewSource.GetDefaultView(items);
                ItemsView.Filter = FilterItems;
                OnPropertyChanged(nameof(Items));
            }
        }

        /* Methods */
        /// <summary>
        /// Firing when loading or updating the view, feeds the grid with categories
        /// </summary>
        private void Categories_CollectionChanged()
        {
            // When there are no categories, the message and button point to the project online.
            // Otherwise it chooses a category, and that choice loads the rows.
            if (Categories.Count == 0)
            {
                EmptySchedulesVisibility = Visibility.Visible;
                DropDownVisibility = Visibility.Hidden;
                TextMessage = "Create a schedule in Daldavel to see them here";
                // The command opens the project page for the project id the view model was built
                // with.
                EmptyButtonCommand = new RelayCommand(_ =>
                {
                    Startup.DaldavelService.OpenProjectOnline(selectedProjectId);
                }, null!);
                EmptyButtonText = "Daldavel Project";
            }
            else
            {
                EmptySchedulesVisibility = Visibility.Hidden;
                DropDownVisibility = Visibility.Visible;
                // Reopens the schedule last saved in the document if it is still in the list.
                // Otherwise the "Select All" entry is used, and the first entry only if that one
                // is missing.
                string category =
                    Startup.ProjectExtensibleStorage.RetrieveVariableFromDocument("SelectedSchedule");
                if (!string.IsNullOrEmpty(category) && Categories.Any(p => p.CategoryId == category))
                {
                    SelectedCategory = Categories.First(p => p.CategoryId == category);
                }
                else
                {
                    // Setting SelectedCategory here triggers LoadItems through its setter.
                    SelectedCategory =
                        Categories.FirstOrDefault(c => c.CategoryId == SelectAllCategoryId)
                        ?? Categories.First();
                }
            }
        }

        /// <summary>
        /// Query the schedules from the selected project
        /// </summary>
        /// <param name="selectedProjectId"></param>
        private async void LoadCategories(string selectedProjectId)
        {
            // Async void: the caller continues at once, and the rest of this method runs when the
            // fetch completes.
            var categories = await Startup.ApiService.FetchCategoriesAsync(selectedProjectId);

            // Insert "Select All" at the top for the dropdown UI only
            var selectAll = new DaldavelCategory
            {
                CategoryId = SelectAllCategoryId,
                CategoryName = SelectAllCategoryName
            };
            // The sentinel sits at index 0, so "Select All" heads the dropdown. LoadItems
            // recognises it by its id and shows every product.
            categories.Insert(0, selectAll);

            // A new collection is assigned, not a refilled one, so the dropdown is notified
            // through the Categories property.
            Categories = new ObservableCollection<DaldavelCategory>(categories);
            Categories_CollectionChanged();
        }

        //Getting all custom categories
        private void GetCustomCategories(string selectedProjectId)
        {
            // Rebuilds the header choices from the custom columns, skipping ones with no name. It
            // then assigns the three tag slots and their visibility; selectedProjectId is not
            // used.
            AvailableTagHeaders.Clear();

            if (customProperties != null && customProperties.Count > 0)
            {

                //Fill available category headers
                foreach (var column in customProperties)
                {
                    if (!string.IsNullOrEmpty(column.Name))
                    {
                        AvailableTagHeaders.Add(column.Name);
                    }
                }
            }
            // Slots 0, 1 and 2 map to Tag01 to Tag03. Each one uses the choice saved in the
            // document under that tag's key.
            TagHeaderObject.Tag01HeaderProperty = GetTagProperty(customProperties, "Tag01", 0);
            TagHeaderObject.Tag02HeaderProperty = GetTagProperty(customProperties, "Tag02", 1);
            TagHeaderObject.Tag03HeaderProperty = GetTagProperty(customProperties, "Tag03", 2);

            // Visibilities must follow the new slot assignment before rows are built from it.
            UpdateTagHeaderVisibilities();

        }

        /// <summary>
        /// Resolves one tag slot. With no saved value the column at its position is used; "Empty"
        /// means the slot was cleared on purpose; a saved name is looked up ignoring case, and the
        /// column at the position is used if the name is gone. For example, with two columns, order
        /// 2 returns null and Tag03 stays hidden.
        /// </summary>
        private static ScheduleCustomColumn GetTagProperty(
            IReadOnlyList<ScheduleCustomColumn> customProperties,
            string headerNumber,
            int order
        )
        {
            // No columns, or fewer than order + 1, leave the slot without a column, so the tag is
            // hidden: a schedule with fewer than three custom columns shows fewer tags.
            if (customProperties == null)
                return null;

            if (order < 0 || order >= customProperties.Count)
                return null;

            // The key is the tag name passed in ("Tag01", "Tag02" or "Tag03"), read from the
            // project's extensible storage.
            string saved = Startup.ProjectExtensibleStorage
                                 .RetrieveVariableFromDocument(headerNumber);

            if (string.IsNullOrWhiteSpace(saved))
                return customProperties[order];                 // first-ever run → default

            if (saved == "Empty")
                return null;                                    // user explicitly cleared the tag

            return customProperties.FirstOrDefault(
                       x => string.Equals(x.Name, saved, StringComparison.OrdinalIgnoreCase))
                   ?? customProperties[order];                  // safety-net if property disappeared
        }



        /// <summary>
        /// Load items by category
        /// </summary>
        /// <param name="selectedProjectId"></param>
        private async void LoadItems(string selectedProjectId)
        {
            // Rebuilds all rows for the chosen category. With no category nothing happens; with no
            // products the table is only emptied.
            if (SelectedCategory == null) return;

            // Clearing before the products check means a missing product list still empties the
            // table.
            Items.Clear();


            if (DaldavelProducts == null) return;


            // "Select All" → show every loaded product.
            IEnumerable<Product> filteredProducts;
            // Compared by exact ordinal id, so only the sentinel entry shows every non-null
            // product. Any other category shows products whose own category list contains its id;
            // for example, a product tagged only with category "c2" is hidden under "c1".
            if (string.Equals(SelectedCategory.CategoryId, SelectAllCategoryId, StringComparison.Ordinal))
            {
                filteredProducts = DaldavelProducts.Where(p => p != null);
            }
            else
            {
                // Normal category filtering
                filteredProducts = DaldavelProducts.Where(p =>
                    p?.Categories != null &&
                    p.Categories.Any(c => c.CategoryId == SelectedCategory.CategoryId));
            }

            // Rows are added one by one to the existing collection, so ItemsView and its filter
            // stay in place.
            foreach (Product product in filteredProducts)
            {
                ItemModel newItem = CreateItemModel(product);
                Items.Add(newItem);
            }

            // The empty message is set before grouping, and grouping runs after all rows exist, so
            // the first row of each group gets the image.
            UpdateUIVisibility();
            UpdateVisibleItemGroups();

            // The dropdown options are built from every row, so filters never shrink the choices;
            // UpdateUniqueTags also resets all checkboxes.
            UpdateUniqueTags();
        }

        // Diary: We need to populate the tags based on all items, not limited by column filters.
        private void UpdateUniqueTags()
        {
            // Each column gets a fresh, unchecked list, and its setter raises the count and badge
            // properties.
            Tag01Elements = GetUniqueTagElements(item => item.Tag01Tooltip, 1);
            Tag02Elements = GetUniqueTagElements(item => item.Tag02Tooltip, 2);
            Tag03Elements = GetUniqueTagElements(item => item.Tag03Tooltip, 3);
        }

        /// <summary>
        /// Builds one column's filter options from the tooltips of all rows: each tooltip is split
        /// on commas and trimmed, duplicates are dropped ignoring case with the first spelling
        /// kept, and the result is sorted alphabetically ignoring case. For example, "Oak, Ash" and
        /// "ash,Pine" give Ash, Oak, Pine.
        /// </summary>
        private List<CheckableItem> GetUniqueTagElements(
            Func<ItemModel, string> selector,
            int columnNumber)
        {
            // helper to split & clean a raw tooltip into options
            Func<string, IEnumerable<string>> SplitOptions = s =>
            {
                // A null or empty tooltip yields no options. Empty pieces such as those in
                // "Oak,,Ash" are dropped by RemoveEmptyEntries and the length check.
                if (string.IsNullOrEmpty(s))
                    return Enumerable.Empty<string>();

                return s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => x.Trim())
                        .Where(x => x.Length > 0);
            };

            // Every option is created with EqualsValue set to true and IsChecked set to false. The
            // columnNumber argument does not affect the result.
            return
                Items
                // 1) drop any items with a null/empty raw value
                .Where(item => !string.IsNullOrEmpty(selector(item)))

                // 2) split + dedupe *within* each tooltip
                .GroupBy(item => selector(item))
                .SelectMany(group =>
                {
                    // Rows are grouped by identical raw tooltip, so each distinct tooltip text is
                    // split once. Case-insensitive Distinct removes repeats inside it.
                    var opts = group
                        .SelectMany(i => SplitOptions(selector(i)))
                        .Distinct(StringComparer.OrdinalIgnoreCase);

                    // The cross-column GroupBy below keeps the first item of each name. GroupBy
                    // keeps first-seen order, so the spelling that appears earliest wins.
                    return opts.Select(option => new CheckableItem
                    {
                        Name = option,
                        IsChecked = false,
                        EqualsValue = true
                    });
                })

                // 3) now dedupe *across* the entire column
                .GroupBy(ci => ci.Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())

                // 4) alphabetical order
                .OrderBy(ci => ci.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }








        /// <summary>
        /// Applies the schedule products to the matching Revit elements in a transaction and reloads the items
        /// </summary>
        /// <param name="selectedProjectId"></param>
        private void UpdateProductsAnRevitElements(string selectedProjectId)
        {
            // Tag headers are resolved before any row is built, because CreateItemModel reads the
            // three header slots.
            GetCustomCategories(selectedProjectId);

            // Without products neither the tag rows nor the element links are built, and
            // CanCloseWindow is left unchanged.
            if (DaldavelProducts == null) return;
            var interiorRevitElements = new List<RevitElement>();
            // Families are replaced by their types, so products are applied at type level. Other
            // elements are added as they are.
            foreach (RevitElement revitElement in RevitElements)
            {
                if (revitElement is RevitFamily family)
                {
                    interiorRevitElements.AddRange(family.RevitTypes);
                }
                else
                {
                    interiorRevitElements.Add(revitElement);
                }
            }


            // Elements are bucketed by schedule row id, with null mapped to "". For example, two
            // elements with row "r1" and one with none give buckets "r1" (2 elements) and "" (1
            // element).
            var revitElements =
                interiorRevitElements.GroupBy(e => e.DaldavelScheduleRowId ?? "")
                         .ToDictionary(g => g.Key, g => g.ToList());

            foreach (var kvp in revitElements)
            {
                // If several products share a row id, the first one in DaldavelProducts is applied.
                Product? product = DaldavelProducts.FirstOrDefault(p => p.scheduleRowId == kvp.Key);

                // Buckets without a matching product are skipped entirely: no transaction is
                // opened and no product gets their elements.
                if (product != null)
                {
                    // Revit requires an open transaction to change the model, so each matching
                    // bucket is applied in its own committed transaction.
                    // IgnoreWarningsPreprocessor is set as the failure preprocessor.
                    using (Transaction transaction = new Transaction(Startup.RevitCollectorService.GetDocument(), "Apply Product"))
                    {
                        transaction.Start();
                        transaction.SetFailureHandlingOptions(transaction.GetFailureHandlingOptions().SetFailuresPreprocessor(new IgnoreWarningsPreprocessor()));

                        foreach (RevitElement revitElement in kvp.Value)
                        {
                            // Elements that already carry this product's id are left untouched, so
                            // running this again changes nothing for them.
                            if (revitElement.DaldavelProductId != product.ProductId)
                            {
                                revitElement.ApplyProduct(product);
                            }
                        }
                        transaction.Commit();
                    }
                    // Stored on the product, where CreateItemModel and the tag rebuild methods
                    // read it to compute the tag cells. It must therefore be set before LoadItems.
                    product.RevitElements = kvp.Value;
                }
            }

            //Loading items
            LoadItems(selectedProjectId);

            //Signals the closure of the window
            CanCloseWindow = true;
        }





        /// <summary>
        /// Builds one grid row for a product. The three tag cells come from the current header
        /// slots and product.RevitElements, and the assigned state comes from whether
        /// SelectedProduct has the same schedule row id.
        /// </summary>
        private ItemModel CreateItemModel(
            Product product,
            bool isAdditionalElement = false,
            int elementIndex = 0)
        {
            // The first branch handles any header with element data. The "Daldavel" branch is
            // reached only when the product has no elements. Otherwise the cell shows "-" with no
            // tooltip.
            void MapCustom(ScheduleCustomColumn header, List<RevitElement> Ra, out string value, out string tip, out bool multiple)
            {
                // 1. Tag01/02/03 header chosen by user
                if (header != null && Ra != null)
                {
                    // The cell gets the content passed through TrimSmart with 13, while the
                    // tooltip keeps the full text, which is also what filtering and tag options
                    // use.
                    var (content, isMultiple) = ScheduleView.TagProcessing.GetTagContentCustom(header.Name, Ra, customProperties, product);
                    value = StringManipulation.TrimSmart(content, 13);
                    tip = content;
                    multiple = isMultiple;
                    return;
                }

                // 2. LEGACY path  –  “Custom 1-5” style headers coming from Daldavel
                if (header != null && header.DataSource == "Daldavel")
                {
                    var (content, isMultiple) = ScheduleView.TagProcessing.GetTagContentCustom(header.Name, Ra, customProperties, product);
                    value = StringManipulation.TrimSmart(content, 13);
                    tip = content;
                    multiple = isMultiple;
                    return;
                }

                // Default “empty” output
                value = "-";
                tip = string.Empty;
                multiple = false;
            }

            // Each call fills one tag's short value, full tooltip and multiple-values flag from
            // its own header slot.
            MapCustom(TagHeaderObject.Tag01HeaderProperty,
                      product.RevitElements,
                      out var tag01Val,
                      out var tag01Tip,
                      out bool m1);

            MapCustom(TagHeaderObject.Tag02HeaderProperty,
                      product.RevitElements,
                      out var tag02Val,
                      out var tag02Tip,
                      out bool m2);

            MapCustom(TagHeaderObject.Tag03HeaderProperty,
                      product.RevitElements,
                      out var tag03Val,
                      out var tag03Tip,
                      out bool m3);


            // When isAdditionalElement is true, names and tooltips are blank. The row that matches
            // SelectedProduct starts gray with "Unselect", every other row green with "Select".
            // Each row's button passes its ItemModel to SelectCommand.
            return new ItemModel
            {
                ImagePath = product.ProductImageUrl,

                CompanyName = isAdditionalElement
                    ? ""
                    : StringManipulation.TrimSmart(product.companyName, 40),
                CompanyNameTooltip = isAdditionalElement
                    ? ""
                    : product.companyName,

                ProductName = isAdditionalElement
                    ? ""
                    : StringManipulation.TrimSmart(product.Name, 40),
                ProductNameTooltip = isAdditionalElement
                    ? ""
                    : product.Name,

                BrushColor = (SelectedProduct?.scheduleRowId == product.scheduleRowId)
                    ? grayColour
                    : greenColour,
                Product = product,


                Tag01 = tag01Val,
                Tag01Tooltip = tag01Tip,
                MultipleValues01 = m1,

                Tag02 = tag02Val,
                Tag02Tooltip = tag02Tip,
                MultipleValues02 = m2,

                Tag03 = tag03Val,
                Tag03Tooltip = tag03Tip,
                MultipleValues03 = m3,

                Selection = (SelectedProduct?.scheduleRowId == product.scheduleRowId) 
                    ? UnselectState 
                    : SelectState,

                ButtonCommand = new RelayCommand(obj => SelectCommand((ItemModel)obj))
            };
        }

        /// <summary>
        /// Sets only the empty-table case: message, button text and a command that opens the
        /// selected category's schedule online. With rows present it just hides the message.
        /// </summary>
        private void UpdateUIVisibility()
        {
            if (Items.Count == 0)
            {
                TextMessage = "Add products to your Daldavel Schedule to see them here";
                EmptySchedulesVisibility = Visibility.Visible;
                // SelectedCategory is read when the button is clicked, not when the command is
                // created.
                EmptyButtonCommand = new RelayCommand(_ =>
                {
                    Startup.DaldavelService.OpenScheduleOnline(selectedProjectId, SelectedCategory.ScheduleId);
                }, null!);
                EmptyButtonText = "Daldavel Schedule";
            }
            else
            {
                EmptySchedulesVisibility = Visibility.Hidden;
            }
        }

        // Diary Addition - Logic to update groups visibility
        private void UpdateVisibleItemGroups()
        {
            // First blanks image and names on every row, including rows hidden by a filter. Then,
            // walking the view in its current order, it restores them on the first visible row of
            // each product and schedule-row group. For example, a view order A1, A2, B1 shows
            // details on A1 and B1 only.
            if (ItemsView == null) return;

            // 1) clear everything
            foreach (var it in Items)
            {
                it.IsProductImageVisible = Visibility.Collapsed;
                it.CompanyNameTooltip = string.Empty;
                it.CompanyName = string.Empty;
                it.ProductNameTooltip = string.Empty;
                it.ProductName = string.Empty;
            }

            // 2) enable “first of each group” on whatever’s currently displayed
            var grouped = ItemsView
                            .OfType<ItemModel>()     // only rows currently in the view
                            .Where(i => i.Product != null)
                            .GroupBy(i => (i.Product.ProductId, i.Product.scheduleRowId));

            // GroupBy keeps the view's order, so "first" means first in the current sort and
            // filter. That is why this runs after every Refresh.
            foreach (var grp in grouped)
            {
                int idx = 0;
                foreach (var it in grp)
                {
                    if (idx == 0)
                    {
                        it.IsProductImageVisible = Visibility.Visible;
                        it.CompanyNameTooltip = it.Product?.companyName ?? string.Empty;
                        it.CompanyName = StringManipulation.TrimSmart(it.Product?.companyName, 40) ?? string.Empty;
                        it.ProductNameTooltip = it.Product?.Name ?? string.Empty;
                        it.ProductName = StringManipulation.TrimSmart(it.Product?.Name, 40) ?? string.Empty;
                    }
                    else
                    {
                        // ensure subsequent rows stay blank
                        it.CompanyNameTooltip = string.Empty;
                        it.CompanyName = string.Empty;
                        it.ProductNameTooltip = string.Empty;
                        it.ProductName = string.Empty;
                    }
                    idx++;
                }
            }
        }

        /// <summary>
        /// Shows "No items match your filters" with a Clear Filters button only when rows exist but
        /// the view shows none. With no rows at all it keeps whatever UpdateUIVisibility set.
        /// </summary>
        private void UpdateEmptyStateAfterFilter()
        {
            if (IsFilterResultEmpty)
            {
                EmptySchedulesVisibility = Visibility.Visible;
                TextMessage = "No items match your filters";
                EmptyButtonText = "Clear Filters";
                EmptyButtonCommand = new RelayCommand(_ => ClearAllTagFilters(), null);
            }
            else if (Items != null && Items.Any())
            {
                EmptySchedulesVisibility = Visibility.Hidden;
            }
        }

        // Fail Safe, fires when user interacts with tag menu, but does not alter Tags
        public void ReprocessItemsWithNewTagHeaders()
        {
            // Rebuilds every row's tag text from the current header tooltips, then clears the tag
            // filters and rebuilds the option lists. Does nothing when there are no rows.
            if (Items == null || !Items.Any()) return;


            // 1) Recompute which tags show in the UI
            UpdateTagHeaderVisibilities();

            // 2) Re-evaluate each item’s Tag01/02/03 based on new header choice
            foreach (var item in Items)
            {
                // Read without a null check on Product, so every row here must have a product.
                var Ra = item.Product.RevitElements;

                // A header with no text, or a product with no elements, leaves both the cell and
                // the tooltip empty.
                void SetTagVal(string header, Action<string> setVal, Action<string> setTip)
                {
                    if (!string.IsNullOrEmpty(header) && Ra != null)
                    {
                        var (content, _) = ScheduleView.TagProcessing.GetTagContentCustom(header, Ra, customProperties, item.Product);
                        setVal(StringManipulation.TrimSmart(content, 13));
                        setTip(content);
                    }
                    else
                    {
                        setVal(string.Empty);
                        setTip(string.Empty);
                    }
                }

                // Only the text and the tooltip change; the MultipleValues flags set by
                // CreateItemModel are left as they were.
                SetTagVal(TagHeaderObject.Tag01HeaderTooltip, v => item.Tag01 = v, t => item.Tag01Tooltip = t);
                SetTagVal(TagHeaderObject.Tag02HeaderTooltip, v => item.Tag02 = v, t => item.Tag02Tooltip = t);
                SetTagVal(TagHeaderObject.Tag03HeaderTooltip, v => item.Tag03 = v, t => item.Tag03Tooltip = t);
            }

            // 3) Signal bound collections
            OnPropertyChanged(nameof(Items));

            // The option lists are rebuilt unchecked below, so the filters they held go too.
            foreach (var key in _activeFilters.Keys.ToList())
                _activeFilters[key].Clear();

            // 4) Refresh the CollectionView so filters & sorts reapply
            ItemsView?.Refresh();

            // Re-group after refresh/sort
            UpdateVisibleItemGroups();

            UpdateUniqueTags();
        }

        /// <summary>
        /// Returns the option list of one tag dropdown, or null for TagColumn.None.
        /// </summary>
        public List<CheckableItem> GetTagElements(TagColumn tag)
        {
            switch (tag)
            {
                case TagColumn.Tag01: return Tag01Elements;
                case TagColumn.Tag02: return Tag02Elements;
                case TagColumn.Tag03: return Tag03Elements;
                default: return null;
            }
        }




        /// <summary>
        /// Unlike GetTagProperty, names are compared exactly and case-sensitively. A missing name
        /// or missing columns give null, which hides that slot.
        /// </summary>
        private ScheduleCustomColumn getColumnByName(string name) =>
            customProperties?.FirstOrDefault(x => x.Name == name);

        /// <summary>
        /// Update the Tag01/02/03 headers based exactly on what the dropdowns give us.
        /// </summary>
        public void UpdateSelectedTagHeaders(IList<string> headers)
        {
            // Positional: headers[0] feeds Tag01, [1] feeds Tag02 and [2] feeds Tag03. For
            // example, ["Finish"] sets Tag01 to the "Finish" column and empties the other two;
            // null counts as an empty list.
            if (headers == null) headers = Array.Empty<string>();

            TagHeaderObject.Tag01HeaderProperty = headers.Count > 0 ? getColumnByName(headers[0]) : null;
            TagHeaderObject.Tag02HeaderProperty = headers.Count > 1 ? getColumnByName(headers[1]) : null;
            TagHeaderObject.Tag03HeaderProperty = headers.Count > 2 ? getColumnByName(headers[2]) : null;

            // Visibilities are updated even when there are no rows, so the headers change either
            // way.
            UpdateTagHeaderVisibilities();

            // Re‐process each item so Tag01/Tag02/Tag03 reflect the new headers
            if (Items != null && Items.Any())
            {
                foreach (var item in Items)
                {
                    // The same rebuild as ReprocessItemsWithNewTagHeaders, except that a null
                    // product is allowed here: its elements are then passed as null.
                    var Ra = item.Product?.RevitElements;
                    // Tag01
                    if (!string.IsNullOrEmpty(TagHeaderObject.Tag01Header))
                    {
                        var (content, _) = ScheduleView.TagProcessing.GetTagContentCustom(TagHeaderObject.Tag01HeaderTooltip, Ra, customProperties, item.Product);
                        item.Tag01 = StringManipulation.TrimSmart(content, 13);
                        item.Tag01Tooltip = content;
                    }
                    else
                    {
                        item.Tag01 = string.Empty;
                        item.Tag01Tooltip = string.Empty;
                    }
                    // Tag02
                    if (!string.IsNullOrEmpty(TagHeaderObject.Tag02Header))
                    {
                        var (content, _) = ScheduleView.TagProcessing.GetTagContentCustom(TagHeaderObject.Tag02HeaderTooltip, Ra, customProperties, item.Product);
                        item.Tag02 = StringManipulation.TrimSmart(content, 13);
                        item.Tag02Tooltip = content;
                    }
                    else
                    {
                        item.Tag02 = string.Empty;
                        item.Tag02Tooltip = string.Empty;
                    }
                    // Tag03
                    if (!string.IsNullOrEmpty(TagHeaderObject.Tag03Header))
                    {
                        var (content, _) = ScheduleView.TagProcessing.GetTagContentCustom(TagHeaderObject.Tag03HeaderTooltip, Ra, customProperties, item.Product);
                        item.Tag03 = StringManipulation.TrimSmart(content, 13);
                        item.Tag03Tooltip = content;
                    }
                    else
                    {
                        item.Tag03 = string.Empty;
                        item.Tag03Tooltip = string.Empty;
                    }
                }

                // Notify the UI that Items changed
                OnPropertyChanged(nameof(Items));
                // The option lists are rebuilt unchecked below, so the filters they held go too.
                foreach (var key in _activeFilters.Keys.ToList())
                    _activeFilters[key].Clear();
                // Refresh the view so sorting/grouping picks up
                ItemsView?.Refresh();
                // Re‐apply “first‐in‐group” image/text logic
                UpdateVisibleItemGroups();

                UpdateUniqueTags();
                UpdateEmptyStateAfterFilter();
            }
        }




        /// <summary>
        /// Unchecks every option in one column and drops its stored values. Each uncheck also
        /// raises the count badges through CheckableItem_PropertyChanged, and they are raised once
        /// more at the end.
        /// </summary>
        public void ClearSelectionsForTag(TagColumn tag)
        {
            switch (tag)
            {
                // TagColumn.None matches no case, and the ContainsKey check below skips it, so for
                // None only the refresh and notifications run.
                case TagColumn.Tag01:
                    if (Tag01Elements != null)
                        foreach (var ci in Tag01Elements) ci.IsChecked = false;
                    break;
                case TagColumn.Tag02:
                    if (Tag02Elements != null)
                        foreach (var ci in Tag02Elements) ci.IsChecked = false;
                    break;
                case TagColumn.Tag03:
                    if (Tag03Elements != null)
                        foreach (var ci in Tag03Elements) ci.IsChecked = false;
                    break;
            }

            // Clear this tag’s live filter
            if (_activeFilters.ContainsKey(tag))
                _activeFilters[tag].Clear();

            // Regroups after the refresh; this method does not update the empty-state message.
            ItemsView?.Refresh();
            UpdateVisibleItemGroups();

            // force VM properties to recompute right away
            OnPropertyChanged(nameof(Tag01CheckedCount));
            OnPropertyChanged(nameof(Tag02CheckedCount));
            OnPropertyChanged(nameof(Tag03CheckedCount));
            OnPropertyChanged(nameof(Tag01CountVisibility));
            OnPropertyChanged(nameof(Tag02CountVisibility));
            OnPropertyChanged(nameof(Tag03CountVisibility));
        }


        // Helper to know if a column has an active search
        private bool HasFilter(TagColumn tag)
            => _activeFilters.TryGetValue(tag, out var vals) && vals != null && vals.Count > 0;





        // set used to easily remove or add selected
        private void SelectCommand(ItemModel item)
        {
            // Handles a row's button. With no assigned row, the clicked row becomes assigned.
            // Clicking the assigned row toggles it. Clicking another row while one is assigned
            // asks for confirmation, then moves the assignment.
            if (item == null) return;

            // Searches all rows, not just the visible ones, so an assigned row hidden by a filter
            // still counts.
            ItemModel isAny = Items.FirstOrDefault(e => e.Selection == UnselectState);

            //This allows the selection of the first item only
            if (isAny == null)
            {
                // SetAssigned forces gray and "Unselect" no matter what the row showed before.
                SetAssigned(item);
                AddToSelected();
                this.SelectedProduct = item.Product;
                return;
            }

            //Allows to re-select the same item
            if (isAny == item)
            {
                // A toggle of the assigned row leaves it in "Select", so the elements go back to
                // the unselected list. SelectedProduct still follows the clicked row.
                ToggleSelectionAndBrush(item);

                if (item.Selection == SelectState)
                {
                    AddToUnselected();
                }
                else
                {
                    AddToSelected();
                }

                this.SelectedProduct = item.Product;
                return;
            }

            //Change assignment
            bool decision = WarningMessageWindow.Show(
                "A product is already assigned",
                "Do you want to re-assign it?",
                "Continue",
                null) == true;

            // Only an explicit true from the dialog continues; false or null leaves both rows
            // unchanged.
            if (!decision) return;

            // The old row flips back to green and "Select", the clicked row flips to gray and
            // "Unselect", and the elements stay in SelectedElements.
            SetUnassigned(isAny);
            ToggleSelectionAndBrush(item);
            AddToSelected();
            this.SelectedProduct = item.Product;
        }

        // Methods to Help SelectCommand and Improve Readability

        private void SetAssigned(ItemModel item)
        {
            // Sets state and brush directly instead of flipping them, so the result is the same
            // whatever the row showed.
            item.Selection = UnselectState;
            item.BrushColor = grayColour;
        }

        /// <summary>
        /// The brush is flipped, not set, so this gives green only because an assigned row is gray.
        /// </summary>
        private void SetUnassigned(ItemModel item)
        {
            item.Selection = SelectState;
            ToggleBrush(item);
        }

        /// <summary>
        /// Flips caption and brush together, so the two stay consistent as long as they started
        /// consistent.
        /// </summary>
        private void ToggleSelectionAndBrush(ItemModel item)
        {
            item.Selection = (item.Selection == SelectState) ? UnselectState : SelectState;
            ToggleBrush(item);
        }

        private void ToggleBrush(ItemModel item)
        {
            // Compares brush references: any brush that is not greenColour, including a null one,
            // becomes green.
            item.BrushColor = (item.BrushColor == greenColour) ? grayColour : greenColour;
        }

        private void AddToSelected()
        {
            // Each element is listed once, and leaves the unselected list, so repeated toggles
            // never leave it in both.
            foreach (RevitElement revitElement in selectedRevitElements)
            {
                unSelectedElements.Remove(revitElement);
                if (!selectedElements.Contains(revitElement))
                    selectedElements.Add(revitElement);
            }
        }

        /// <summary>
        /// Mirror of AddToSelected: each element leaves SelectedElements and appears once in
        /// UnSelectedElements.
        /// </summary>
        private void AddToUnselected()
        {
            foreach (RevitElement revitElement in selectedRevitElements)
            {
                selectedElements.Remove(revitElement);
                if (!unSelectedElements.Contains(revitElement))
                    unSelectedElements.Add(revitElement);
            }
        }

        // Stable comparer for group ordering
        private sealed class ProductGroupComparer : IComparer
        {
            /// <summary>
            /// Reads the view model's lookup maps, which ApplySort fills before installing this
            /// comparer.
            /// </summary>
            private readonly ProductsAssetsViewModel _vm;
            private readonly int _dir;

            /// <summary>
            /// ascending=false gives -1, which reverses only the tag-value comparison; group order
            /// and row order stay ascending, so ties keep their original order in both directions.
            /// </summary>
            public ProductGroupComparer(ProductsAssetsViewModel vm, bool ascending)
            {
                _vm = vm;
                _dir = ascending ? 1 : -1;
            }

            /// <summary>
            /// Ordering keys: the group's captured tag value (ignoring case, in the chosen
            /// direction), then the group's first-seen index, then the row's position in Items. All
            /// rows of one group share the first two keys, so a group is never split. For example,
            /// values "oak" for A and "Ash" for B put B first ascending and A first descending.
            /// </summary>
            public int Compare(object x, object y)
            {
                var a = x as ItemModel;
                var b = y as ItemModel;
                // Anything that is not an ItemModel sorts before rows.
                if (ReferenceEquals(a, b)) return 0;
                if (a == null) return -1;
                if (b == null) return 1;

                // Rows without a product have no group key and go after all grouped rows.
                var ga = _vm.GetGroupKey(a);
                var gb = _vm.GetGroupKey(b);

                // nulls at bottom
                if (ga == null && gb == null) return 0;
                if (ga == null) return 1;   // a after b
                if (gb == null) return -1;   // a before b

                // 1) Sort by the pre-captured string (case-insensitive)
                string sa, sb;
                // A group missing from the map, or a map that is not built yet, sorts as "".
                var savedA = _vm._groupSortValue != null && _vm._groupSortValue.TryGetValue(ga, out sa) ? sa : "";
                var savedB = _vm._groupSortValue != null && _vm._groupSortValue.TryGetValue(gb, out sb) ? sb : "";

                int primary = string.Compare(savedA, savedB, StringComparison.OrdinalIgnoreCase);
                if (primary != 0)
                    return primary * _dir;

                // 2) Tie → original group row order
                int gi = _vm.GetGroupIndex(a);
                int gj = _vm.GetGroupIndex(b);
                // The first-seen index breaks ties between different groups that share the same
                // value.
                int cmpGroup = gi.CompareTo(gj);
                if (cmpGroup != 0) return cmpGroup;

                // 3) Final tie → insertion order within the whole list
                int ai = _vm.Items.IndexOf(a);
                int bi = _vm.Items.IndexOf(b);
                // Within one group, rows keep their order in Items.
                return ai.CompareTo(bi);
            }
        }


    }
    }
