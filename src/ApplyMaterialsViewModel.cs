/*
 * Backs a WPF picker that maps one product onto Revit families, types or materials. The
 * constructor flattens the supplied elements into FamilyTypesModel rows: each family that has a
 * category, followed by its types, and after them every material. It also fills the category,
 * family and class choice lists and wraps the rows in a CollectionViewSource. That view's filter
 * applies the mapping mode, category, family, class, search text, show-selected flag, collapse
 * state and a 1000-row cap. Row buttons go through SelectElement or SelectMaterial, which flip the
 * row's state and move the element between SelectedElements and UnSelectedElements, asking first
 * when it already carries another product id. Each filter setter calls RefreshProductItemsView,
 * and UpdatePreview summarises the product's already-linked elements in PreviewSelect.
 */
using Autodesk.Revit.UI;
using ObveRa.Common.Models;
using ObveRa.Common.ScheduleView;
using ObveRa.Common.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Document = Autodesk.Revit.DB.Document;

namespace ObveRa.Common
{
    public class ApplyMaterialsViewModel : ViewModelBase
    {
        /// <summary>
        /// The product being mapped. IsSelected, the reassignment checks and UpdatePreview all read
        /// its ids and its RevitElements.
        /// </summary>
        private Product selectedProduct;
        /// <summary>
        /// Filled once in the constructor from ConfigurationManager.VersionEnvironment.
        /// </summary>
        private string version;
        /// <summary>
        /// Decides whether the view shows materials or family/type rows. The constructor may write
        /// this field directly, which skips the change notifications in MappingType.
        /// </summary>
        private RevitElementType mappingType;
        private ObservableCollection<string> categories;
        private ObservableCollection<string> classes;
        private string selectedCategory;
        private ObservableCollection<string> families;
        private string selectedFamily;
        private ObservableCollection<FamilyTypesModel> productItems;
        /// <summary>
        /// Elements the user has picked during this session. Every select or unselect handler moves
        /// an element between this list and unSelectedElements.
        /// </summary>
        private ObservableCollection<RevitElement> selectedElements;
        private ObservableCollection<RevitElement> unSelectedElements;
        private CollectionViewSource productItemsViewSource;
        private bool familyBoxEnabled;
        private SolidColorBrush greenColour;
        private SolidColorBrush grayColour;
        private SolidColorBrush mediumBackgroundColour;
        private SolidColorBrush darkBackgroundColour;
        private string linkedProducts;
        public List<RevitElement> RevitElements { get; private set; }
        private bool showOnlySelected;
        private PreviewSelection previewSelect;
        private UITheme currentTheme;
        /// <summary>
        /// The largest number of rows the filtered view accepts in one refresh pass. Rows beyond it
        /// are rejected even when they match every filter.
        /// </summary>
        private const int MaxVisibleRows = 1000;
        private Visibility noResultsVisibility = Visibility.Collapsed;
        private bool dataGridHit = true;

        /// <summary>
        /// Counts rows accepted since the last RefreshProductItemsView. Only that method sets it
        /// back to zero, so the cap applies per refresh.
        /// </summary>
        private int _visibleAcceptedCount;
        private string searchText;
        private Visibility dataGridVisibility;
        /// <summary>
        /// Maps each family and type element to its row. The filter uses it to find a parent
        /// family's collapse state and its types' selection, and the selection handlers use it to
        /// reach sibling rows. LoadFamilies leaves materials out of this map.
        /// </summary>
        private Dictionary<RevitElement, FamilyTypesModel> productItemsMap = new Dictionary<RevitElement, FamilyTypesModel>();
        /// <summary>
        /// The filtered view the grid binds to. It is built over the ProductItems instance that
        /// exists when the constructor runs.
        /// </summary>
        public ICollectionView ProductItemsView => productItemsViewSource.View;


        public ApplyMaterialsViewModel(Product product, RevitElement revitElement, List<RevitElement> revitElements, ResourceDictionary dictionary)
        {
            // The brush lookups throw if the dictionary lacks any of these keys. Green marks a row
            // that can still be selected, and gray marks a selected row.
            greenColour = (SolidColorBrush)dictionary["GreenColour"];
            grayColour = (SolidColorBrush)dictionary["SecondaryGray"];
            darkBackgroundColour = (SolidColorBrush)dictionary["TerciaryBackgroundColor"];
            mediumBackgroundColour = (SolidColorBrush)dictionary["SecondaryBackgroundColor"];
            currentTheme = UIThemeManager.CurrentTheme;


            PreviewSelect = new PreviewSelection();

            SelectedProduct = product;
            // A missing element or a type element starts the dialog in family/type mode; any other
            // element starts it in material mode.
            if (revitElement == null || revitElement.ElementType == RevitElementType.Type)
            {
                MappingType = RevitElementType.Type;
            }
            else
            {
                // Writing the field instead of the property raises no notifications here. The
                // refresh at the end of the constructor then filters in material mode.
                mappingType = RevitElementType.Material;
            }
            RevitElements = revitElements;
            PreviewSelect = new PreviewSelection();
            SelectedProduct = product;
            version = ConfigurationManager.VersionEnvironment;

            // Category choices are the distinct, non-empty, sorted category names, with
            // "Materials" left out. "Select All" goes first, and the filter treats that entry as
            // no category filter.
            var categoryList = RevitElements
                                            .Where(e => !string.IsNullOrEmpty(e.CategoryName))
                                            .Where(e => e.CategoryName != "Materials")
                                            .Select(e => e.CategoryName)
                                            .Distinct()
                                            .OrderBy(x => x)
                                            .ToList();
            categoryList.Insert(0, "Select All");
            Categories = new ObservableCollection<string>(categoryList);

            // The initial family choices are the names of every non-material element, with no
            // sorting or de-duplication. Choosing a category later replaces the list through
            // UpdateFamiliesForSelection.
            var notMaterialList = RevitElements.Where(x => x.ElementType != RevitElementType.Material).ToList();
            families = new ObservableCollection<string>(notMaterialList.Select(x => x.Name).ToList());

            // Class choices come only from materials: the distinct, sorted values with "Select
            // All" first.
            var classesList = RevitElements.OfType<RevitMaterial>()
                                           .Select(x => x.Class)
                                           .Distinct()
                                           .OrderBy(x => x)
                                           .ToList();
            classesList.Insert(0, "Select All");
            classes = new ObservableCollection<string>(classesList);

            // Setting ProductItems through its setter also clears productItemsMap. Creating this
            // collection before the view source means the view wraps this exact instance, which
            // LoadFamilies then fills.
            ProductItems = new ObservableCollection<FamilyTypesModel>();
            SelectedElements = new ObservableCollection<RevitElement>();
            UnSelectedElements = new ObservableCollection<RevitElement>();
            productItemsViewSource = new CollectionViewSource { Source = ProductItems };
            // The filter is attached before LoadFamilies adds any rows, so every row goes through
            // FilterProductItems.
            productItemsViewSource.Filter += FilterProductItems;
            LoadFamilies();
            UpdatePreview();
            // Resetting the counter here keeps any acceptances counted while rows were being added
            // out of the 1000-row cap for the first visible pass.
            RefreshProductItemsView();
        }


        /// <summary>
        /// Rebuilds the rows in display order: each family is directly followed by its types, and
        /// all materials come after the families. The type-row indentation and line spacing rely on
        /// this order. Only families with a non-null category that matches SelectedCategory (or any
        /// category while SelectedCategory is null) are loaded.
        /// </summary>
        private void LoadFamilies()
        {
            // Clearing the same collection instead of replacing it keeps the view source attached
            // to it.
            ProductItems.Clear();        
          
            productItemsMap.Clear();  
            foreach (var family in RevitElements.OfType<RevitFamily>().Where(family => family.CategoryName != null && (SelectedCategory == null || family.CategoryName == SelectedCategory)).OrderBy(f => f.Name).ToList())
            {
                // A family row starts selected only when every one of its types is selected. A
                // null type list gives false, while an empty list gives true, because All is true
                // on an empty sequence.
                var isProductSelected = family.RevitTypes?.All(t => IsSelected(t)) ?? false;
                var familyItem = CreateProductModel(family, isProductSelected);

                ProductItems.Add(familyItem);

                productItemsMap[family] = familyItem;

                foreach (var type in family.RevitTypes)
                {
                    var typeItem = CreateProductModel(type, IsSelected(type));

                    ProductItems.Add(typeItem);

                    productItemsMap[type] = typeItem;
                }
            }

            // Material rows are added to ProductItems but not to productItemsMap. Their buttons
            // work on the row object captured in CreateMaterialModel instead.
            foreach (var material in RevitElements.OfType<RevitMaterial>().OrderBy(m => m.Name))
            {
                var isProductSelected = IsSelected(material);
                var materialItem = CreateMaterialModel(material, isProductSelected);
                ProductItems.Add(materialItem);
            }
        }

        /// <summary>
        /// A row starts selected when its element holds this product and schedule row.
        /// </summary>
        protected virtual bool IsSelected(RevitElement element)
        {
            return element.DaldavelProductId == SelectedProduct.ProductId && element.DaldavelScheduleRowId == SelectedProduct.scheduleRowId;
        }

        /// <summary>
        /// Runs for each row on every refresh. Material mode shows only materials, filtered by the
        /// show-selected flag, class and search text. Family/type mode shows types that pass
        /// category, family, selection, search and whose family is not collapsed. A family row
        /// shows when its own category and family name match, the show-selected rule holds, and
        /// either its name matches the search or at least one of its types passes FilterPasses.
        /// Every other case, including materials in family/type mode, is rejected.
        /// </summary>
        private void FilterProductItems(object sender, FilterEventArgs e)
        {
            if (!(e.Item is FamilyTypesModel item)) { e.Accepted = false; return; }

            var element = item.Element;
            bool isFamily = element is RevitFamily;
            bool isType = element is RevitType;
            bool isMaterial = element is RevitMaterial;

            // A type also matches the search through its family's name. For example, with search
            // text "door", every type of a family named "Single Door" matches.
            bool textMatch = (isFamily && MatchesSearch(element?.Name))
                          || (isType && (MatchesSearch(element?.Name) || MatchesSearch(((RevitType)element)?.Family?.Name)))
                          || (isMaterial && MatchesSearch(element?.Name));
            bool selectedFilter = !ShowOnlySelected || item.Selected;
            bool categoryFilter = SelectedCategory == null
                                            || SelectedCategory == "Select All"
                                            || element.CategoryName == SelectedCategory;
            // The family dropdown narrows only type rows here. Family rows check their own name in
            // the family branch below.
            bool familyFilter = SelectedFamily == null || SelectedFamily == "Select All";

            if (!familyFilter && isType)
                familyFilter = ((RevitType)element).Family?.Name == SelectedFamily;

            bool classFilter = SelectedClass == null || !isMaterial || SelectedClass == "Select All" ||
                               ((RevitMaterial)element)?.Class == SelectedClass;

            if (MappingType == RevitElementType.Material)
            {
                bool typeFilter = isMaterial;
                e.Accepted = selectedFilter && typeFilter && classFilter && textMatch;
            }
            else if (isType)
            {
                bool showType = !isMaterial;
                bool familyExpanded = true;
                // A type whose family has no row in the map counts as expanded, so it is not
                // hidden by collapse.
                if (element is RevitType typeElement && typeElement.Family != null &&
                    productItemsMap.TryGetValue(typeElement.Family, out var parentFamily))
                    familyExpanded = !parentFamily.IsCollapsed;

                e.Accepted = categoryFilter && selectedFilter && familyFilter && showType && textMatch && familyExpanded;
            }
            else if (isFamily)
            {
                var family = (RevitFamily)element;
                bool categoryMatch = SelectedCategory == null || SelectedCategory == "Select All" || family.CategoryName == SelectedCategory;
                bool familyNameMatch = SelectedFamily == null || SelectedFamily == "Select All" || family.Name == SelectedFamily;

                bool nameMatch = MatchesSearch(family.Name);
                // With show-selected on, a family row stays visible when any of its type rows is
                // selected, even if the family row itself is not.
                bool anyTypeSelected = family.RevitTypes.Any(rt => productItemsMap.TryGetValue(rt, out var tm) && tm.Selected);

                bool collapsedOk = !showOnlySelected || item.Selected || anyTypeSelected;
                // FilterPasses ignores collapse state, so a collapsed family still appears as long
                // as one of its hidden types would match.
                bool anyTypePasses = family.RevitTypes.Any(rt => productItemsMap.TryGetValue(rt, out var tm) && FilterPasses(tm));

                e.Accepted = categoryMatch
                                                && familyNameMatch
                                                && collapsedOk
                                                && (anyTypePasses || nameMatch);
            }
            else { e.Accepted = false; }

            // The cap is checked last, so only rows that pass every other filter use up one of the
            // 1000 slots. For example, the 1001st matching row in collection order is hidden.
            if (e.Accepted)
                e.Accepted = AcceptWithinVisibleCap();
        }

        /// <summary>
        /// Each filter setter calls this method, so each pass starts counting from zero. The null
        /// checks let setters that run before the view source exists skip the refresh.
        /// </summary>
        private void RefreshProductItemsView()
        {
            _visibleAcceptedCount = 0;
            if (productItemsViewSource?.View != null)
            {
                productItemsViewSource.View.Refresh();
                UpdateNoResultsVisibility();
            }
        }

        private bool AcceptWithinVisibleCap()
        {
            if (_visibleAcceptedCount >= MaxVisibleRows) return false;
            _visibleAcceptedCount++;
            return true;
        }

        /// <summary>
        /// A null or empty search matches everything, even null text. Otherwise the match is a
        /// case-insensitive substring test, and null text compares as false.
        /// </summary>
        private bool MatchesSearch(string text)
        {
            return string.IsNullOrEmpty(SearchText)
                || text?.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Applies the type-row filters without the collapse check and without the row cap, so
        /// deciding whether a family row stays visible does not use up any of the 1000 slots. Any
        /// element that is not a type returns false.
        /// </summary>
        private bool FilterPasses(FamilyTypesModel item)
        {
            var element = item.Element;
            var type = element as RevitType;
            if (type == null) return false;

            bool nameMatch = MatchesSearch(type.Name) || MatchesSearch(type.Family?.Name);
            bool selectedFilter = !ShowOnlySelected || item.Selected;
            bool categoryFilter = SelectedCategory == null
                                            || SelectedCategory == "Select All"
                                            || element.CategoryName == SelectedCategory;
            var parentFamily = type.Family;
            bool familyFilter = SelectedFamily == null
                                            || SelectedFamily == "Select All"
                                            || parentFamily?.Name == SelectedFamily;

            return categoryFilter && selectedFilter && familyFilter && nameMatch;
        }

        /// <summary>
        /// Builds a material row with keynote tag and text for that one element. The display copies
        /// are trimmed with TrimSmart to 13 while the tooltips keep the full strings. The row has
        /// no collapse command, and its cast to RevitMaterial requires a material element.
        /// </summary>
        private FamilyTypesModel CreateMaterialModel(RevitElement element, bool selected = false)
        {
            var groupList = element is RevitFamily ? "" : TagProcessing.GetRevitKeynoteTag(new List<RevitElement> { element });
            var descList = element is RevitFamily ? "" : TagProcessing.GetRevitKeynoteText(new List<RevitElement> { element });

            var newProductModel = new FamilyTypesModel
            {
                Name = element.Name,
                ButtonText = selected ? "Unselect" : "Select",
                TextFontWeight = FontWeights.Bold,
                BrushColor = selected ? grayColour : greenColour,
                TitlePadding = new Thickness(0, 0, 0, 0),
                ImageSource = element.Image,
                Element = element,
                ElementId = element.ElementId,
                Selected = selected,
                Class = ((RevitMaterial)element).Class,
                KeynoteTagToolTip = groupList,
                KeynoteTag = StringManipulation.TrimSmart(groupList, 13),
                KeynoteTextToolTip = descList,
                KeynoteText = StringManipulation.TrimSmart(descList, 13),
                IsProductImageVisible = Visibility.Visible,
                IsCollapseIconVisible = Visibility.Collapsed,
                IsLinesVisible = Visibility.Collapsed,
            };

            // The lambda captures this row object, so SelectMaterial updates the row without any
            // map lookup.
            newProductModel.SelectButtonCommand = new RelayCommand(
                              execute: _ => SelectMaterial(element, newProductModel),
                              canExecute: null
            );

            return newProductModel;
        }

        /// <summary>
        /// Family rows are bold, unindented, show the product image and collapse icon, have empty
        /// keynote fields, and their button acts on all types. Type rows are indented 40, show
        /// connector lines spaced by SetLineThickness, and toggle only themselves.
        /// </summary>
        private FamilyTypesModel CreateProductModel(RevitElement element, bool selected = false)
        {
            var groupList = element is RevitFamily ? "" : TagProcessing.GetRevitKeynoteTag(new List<RevitElement> { element });
            var descList = element is RevitFamily ? "" : TagProcessing.GetRevitKeynoteText(new List<RevitElement> { element });

            var newProductModel = new FamilyTypesModel
            {
                Name = element.Name,
                ButtonText = element is RevitFamily ? selected ? "Unselect all Types" : "Select all Types" : selected ? "Unselect" : "Select",
                TextFontWeight = element is RevitFamily ? FontWeights.Bold : FontWeights.Regular,
                BrushColor = selected ? grayColour : greenColour,
                TitlePadding = element is RevitFamily ? new Thickness(0, 0, 0, 0) : new Thickness(40, 0, 0, 0),
                ImageSource = element is RevitFamily ? element.Image : null,
                KeynoteTagToolTip = groupList,
                KeynoteTag = StringManipulation.TrimSmart(groupList, 13),
                KeynoteTextToolTip = descList,
                KeynoteText = StringManipulation.TrimSmart(descList, 13),
                Element = element,
                ElementId = element.ElementId,
                Selected = selected,
                IsProductImageVisible = element is RevitFamily ? Visibility.Visible : Visibility.Collapsed,
                IsCollapseIconVisible = element is RevitFamily ? Visibility.Visible : Visibility.Collapsed,
                IsLinesVisible = element is RevitFamily ? Visibility.Collapsed : Visibility.Visible,
                LinesSpacing = element is RevitFamily ? new Thickness(25, 10, 0, 0) : SetLineThickness(element)
            };
            newProductModel.SelectButtonCommand = new RelayCommand(
                execute: _ => SelectElement(element, newProductModel),
                canExecute: null
            );

            // Every row gets a collapse command, but ToggleCollapse ignores anything that is not a
            // family.
            newProductModel.CollapseButtonCommand = new RelayCommand(
                execute: _ => ToggleCollapse(element),
                canExecute: null
            );

            return newProductModel;
        }

        /// <summary>
        /// Flipping IsCollapsed alone changes nothing on screen. The refresh re-runs the filter,
        /// which hides or shows the family's types through their familyExpanded check, while the
        /// family row stays visible.
        /// </summary>
        private void ToggleCollapse(RevitElement element)
        {
            if (element is RevitFamily family)
            {
                if (!productItemsMap.TryGetValue(family, out var familyModel)) return;

                familyModel.IsCollapsed = !familyModel.IsCollapsed;

                RefreshProductItemsView();
            }
        }
        /// <summary>
        /// Gives each type row's connector a left of 25 and adds 20 on top for the family's first
        /// type. It adds 20 at the bottom only when the family has exactly one type. For example,
        /// three types give (25,20,0,0), (25,0,0,0) and (25,0,0,0), while a single type gives
        /// (25,20,0,20). It casts the type's family to RevitFamily.
        /// </summary>
        private Thickness SetLineThickness(RevitElement element)
        {
            var type = (RevitType)element;
            var family = (RevitFamily)type.Family;
            List<RevitType> types = family.RevitTypes;
            var index = types.IndexOf(type);
            var count = types.Count;

            var left = 25;
            var top = index == 0 ? 20 : 0;
            var bottom = count == 1 ? 20 : 0;

            return new Thickness(left, top, 0, bottom);
        }

        /// <summary>
        /// Family rows go through the bulk handler and type rows through the single handler. The
        /// ProductItems notification is raised afterwards in both cases.
        /// </summary>
        private void SelectElement(RevitElement element, FamilyTypesModel model)
        {
            if (element is RevitFamily family)
            {
                HandleFamilySelection(family);
            }
            else
            {
                HandleTypeSelection(element, model);
            }
            OnPropertyChanged("ProductItems");
        }

        /// <summary>
        /// The target state is the opposite of the family row's current state, and a family with no
        /// row in the map gets true. Each type that carries another product's id and is not yet
        /// selected triggers a confirmation. Types the user declines are skipped and counted. All
        /// other types take the target state directly, without going through ToggleSelection.
        /// </summary>
        private void HandleFamilySelection(RevitFamily family)
        {
            productItemsMap.TryGetValue(family, out var familyItem);
            bool newSelectionState = familyItem?.Selected != true;
            int countSelectedTypesToWarn = 0;
            foreach (var type in family.RevitTypes)
            {
                productItemsMap.TryGetValue(type, out var typeItem);

                // A null or empty product id means the type is unassigned, so it never prompts. It
                // also never prompts when the id already equals this product's id.
                if (type.DaldavelProductId != null && type.DaldavelProductId != string.Empty && typeItem?.Selected == false && type.DaldavelProductId != SelectedProduct.ProductId)
                {
                    var warningMessage = WarningMessageWindow.Show($"{type.Name} is already assigned", "Do you want to re-assign it?", "Continue");

                    if (warningMessage == false)
                    {
                        countSelectedTypesToWarn++;

                        continue;
                    }
                }

                if (typeItem != null)
                {
                    typeItem.Selected = newSelectionState;
                    typeItem.BrushColor = newSelectionState ? grayColour : greenColour;
                    typeItem.ButtonText = newSelectionState ? "Unselect" : "Select";
                }

                // An element moved to SelectedElements or UnSelectedElements leaves the other
                // list, so it is never in both.
                if (newSelectionState)
                {
                    UnSelectedElements.Remove(type);
                    if (!SelectedElements.Contains(type))
                        SelectedElements.Add(type);
                }
                else
                {
                    SelectedElements.Remove(type);
                    if (!UnSelectedElements.Contains(type))
                        UnSelectedElements.Add(type);
                }
            }

            // The family row flips only when no type was declined. After a partial selection it
            // keeps its previous state and button text.
            if (countSelectedTypesToWarn == 0)
            {
                ToggleSelection(familyItem, "Select All Types", "Unselect All Types");
            }
        }

        /// <summary>
        /// The row found in the map and the model passed in are the same object for type rows built
        /// by CreateProductModel. Unselecting never asks for confirmation. Selecting a type
        /// assigned to another product hands the move to WarningMessageWindow.Show as an action, so
        /// nothing changes here until that action runs.
        /// </summary>
        private void HandleTypeSelection(RevitElement type, FamilyTypesModel model)
        {
            productItemsMap.TryGetValue(type, out var typeItem);

            if (typeItem.Selected)
            {
                SelectedElements.Remove(type);
                unSelectedElements.Add(type); 
                ToggleSelection(model, "Select", "Unselect");
                return;
            }

            if (type.DaldavelProductId != null && type.DaldavelProductId != string.Empty && type.DaldavelProductId != SelectedProduct.ProductId)
            {
                WarningMessageWindow.Show("This Type is already assigned", "Do you want to re-assign it?", "Continue",
                    () => { unSelectedElements.Remove(type); SelectedElements.Add(type); ToggleSelection(model, "Select", "Unselect"); });
            }
            else
            {
                unSelectedElements.Remove(type);
                SelectedElements.Add(type);
                ToggleSelection(model, "Select", "Unselect");
            }
        }

        /// <summary>
        /// Reads the old Selected value to choose the brush and text, then flips it. For example,
        /// an unselected row becomes gray, shows unselectText and ends with Selected true. A null
        /// item, such as a family with no row, is ignored.
        /// </summary>
        private void ToggleSelection(FamilyTypesModel item, string selectText, string unselectText)
        {
            if (item == null) return;

            item.BrushColor = item.Selected ? greenColour : grayColour;
            item.ButtonText = item.Selected ? selectText : unselectText;
            item.Selected = !item.Selected;
        }

        /// <summary>
        /// Confirmation is asked only when selecting a material that is assigned to another
        /// product. Declining leaves both lists and the row unchanged. Otherwise the element moves
        /// between the lists and the row flips with fixed Select/Unselect texts, following the same
        /// brush rule as ToggleSelection.
        /// </summary>
        private void SelectMaterial(RevitElement element, FamilyTypesModel model)
        {
            if (element.DaldavelProductId != null && element.DaldavelProductId != string.Empty && model.Selected == false && element.DaldavelProductId != SelectedProduct.ProductId)
            {
                var warningMessage = WarningMessageWindow.Show("This Material is already assigned", "Do you want to re-assign it?", "Continue");

                if (warningMessage == false) return;

            }

            if (model.Selected)
            {
                SelectedElements.Remove(element);
                unSelectedElements.Add(element);
            }
            else
            {
                unSelectedElements.Remove(element);
                SelectedElements.Add(element);
            }

            model.BrushColor = model.Selected ? greenColour : grayColour;
            model.ButtonText = model.Selected ? "Select" : "Unselect";
            model.Selected = !model.Selected;
        }

        public Product SelectedProduct
        {
            get { return selectedProduct; }
            set { selectedProduct = value; }
        }

        /// <summary>
        /// Summarises the product's already-linked elements of the current mode, not the session's
        /// picks. With none, it shows a centred "Select …" placeholder on the dark background with
        /// a border of 2. Otherwise it shows one name or a count, up to three images, and a "+N"
        /// fourth slot. For example, five linked types give "5 Families / Types", three images and
        /// "+2".
        /// </summary>
        public void UpdatePreview()
        {
            // Hiding every image slot first clears slots left visible by an earlier, larger
            // preview.
            ResetPreviewVisibility();

            bool isMaterial = MappingType == RevitElementType.Material;
            string elementType = isMaterial ? "Material" : "Family or Type";
            string title = isMaterial ? "Materials" : "Families / Types";

            List<RevitElement> revitItems = new List<RevitElement>();
            if (selectedProduct?.RevitElements != null)
            {
                revitItems = selectedProduct.RevitElements
                    .Where(elm => elm.ElementType == (isMaterial ? RevitElementType.Material : RevitElementType.Type))
                    .ToList();
            }

            int count = revitItems.Count;
            if (count == 0)
            {
                PreviewSelect.MainText = $"Select {elementType}";
                PreviewSelect.BackgroundColor = darkBackgroundColour;
                PreviewSelect.HorizontalAlignmentBorder = HorizontalAlignment.Center;
                PreviewSelect.BorderThickness = new Thickness(2);
                return;
            }

            PreviewSelect.BorderThickness = new Thickness(1);
            PreviewSelect.HorizontalAlignmentBorder = HorizontalAlignment.Stretch;
            PreviewSelect.BackgroundColor = mediumBackgroundColour;

            PreviewSelect.MainText = count == 1 ? revitItems[0].Name : $"{count} {title}";

            // Set images for preview
            for (int i = 0; i < Math.Min(count, 3); i++)
            {
                SetImage(i, revitItems[i].Image);
            }

            if (count > 3)
            {
                PreviewSelect.VisibilityFourthImage = Visibility.Visible;
                PreviewSelect.FourthValue = $"+{count - 3}";
            }

            // This notification is skipped when the empty-placeholder branch returns early above.
            OnPropertyChanged("UpdatePreview");
        }

        private void ResetPreviewVisibility()
        {
            PreviewSelect.VisibilityFirstImage = Visibility.Collapsed;
            PreviewSelect.VisibilitySecondImage = Visibility.Collapsed;
            PreviewSelect.VisibilityThirdImage = Visibility.Collapsed;
            PreviewSelect.VisibilityFourthImage = Visibility.Collapsed;
            PreviewSelect.VisibilitySecondaryText = Visibility.Collapsed;
        }

        /// <summary>
        /// Replaces any sort with ascending Name. It then refreshes so the row cap is recounted
        /// over the new order.
        /// </summary>
        private void ApplySorting()
        {
            if (productItemsViewSource?.View == null)
                return;

            // Clear existing sort and re-apply sorting by name
            productItemsViewSource.SortDescriptions.Clear();
            productItemsViewSource.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));

            RefreshProductItemsView();
        }


        /// <summary>
        /// Fills image slots 0 to 2 and makes each visible; any other index is ignored.
        /// </summary>
        private void SetImage(int index, ImageSource imageSource)
        {
            switch (index)
            {
                case 0:
                    PreviewSelect.ImageSource = imageSource;
                    PreviewSelect.VisibilityFirstImage = Visibility.Visible;
                    break;
                case 1:
                    PreviewSelect.SecondImageSource = imageSource;
                    PreviewSelect.VisibilitySecondImage = Visibility.Visible;
                    break;
                case 2:
                    PreviewSelect.ThirdImageSource = imageSource;
                    PreviewSelect.VisibilityThirdImage = Visibility.Visible;
                    break;
            }
        }

        /// <summary>
        /// Runs after each refresh. Enumerating the view yields only accepted rows, so the
        /// no-results message shows exactly when every row was rejected, and the grid is hidden and
        /// made non-interactive in that case.
        /// </summary>
        private void UpdateNoResultsVisibility()
        {
            var view = productItemsViewSource?.View;
            if (view == null) return;

            bool hasVisibleItems = view.Cast<object>().Any();
            NoResultsVisibility = hasVisibleItems ? Visibility.Collapsed : Visibility.Visible;
            DataGridVisibility = hasVisibleItems ? Visibility.Visible : Visibility.Collapsed;
            DataGridHit = hasVisibleItems;
        }

        public PreviewSelection PreviewSelect
        {
            get { return previewSelect; }
            set
            {
                previewSelect = value;
                OnPropertyChanged("PreviewSelect");
            }
        }

        public ObservableCollection<RevitElement> SelectedElements
        {
            get { return selectedElements; }
            set
            {
                selectedElements = value;
                OnPropertyChanged("SelectedElements");
            }
        }

        public ObservableCollection<RevitElement> UnSelectedElements
        {
            get { return unSelectedElements; }
            set
            {
                unSelectedElements = value;
                OnPropertyChanged("UnSelectedElements");
            }
        }

        public string Version
        {
            get { return version; }
            set
            {
                version = value;
                OnPropertyChanged("Version");
            }
        }
        public string LinkedProducts
        {
            get { return linkedProducts; }
            set
            {
                linkedProducts = value;
                OnPropertyChanged("LinkedProducts");
            }
        }
        /// <summary>
        /// A non-null category enables the family box and rebuilds its choices. Picking "Select
        /// All" leaves Families holding only "Select All", since no family carries that category
        /// name. Setting null disables the box but keeps the current family list.
        /// </summary>
        public string SelectedCategory
        {
            get { return selectedCategory; }
            set
            {
                selectedCategory = value;

                FamilyBoxEnabled = value != null;

                if (value != null)
                {
                    UpdateFamiliesForSelection(value);
                }
                RefreshProductItemsView();
                OnPropertyChanged("SelectedCategory");
            }
        }

        /// <summary>
        /// Stores the value through the selectedClass property declared below. A non-null class
        /// rebuilds the family list for the current category, then the view refreshes so the
        /// material class filter applies.
        /// </summary>
        public string SelectedClass
        {
            get { return selectedClass; }
            set
            {
                selectedClass = value;


                if (value != null)
                {
                    UpdateFamiliesForSelection(SelectedCategory);
                }
                RefreshProductItemsView();
                OnPropertyChanged("SelectedClass");
            }
        }

        /// <summary>
        /// Assigning a new collection through Families raises its notification, so the family
        /// dropdown is bound to the new list.
        /// </summary>
        private void UpdateFamiliesForSelection(string categoryName)
        {
            // The families of the category are listed by name, each name once: system types of
            // one family each stand as a family of that name.
            var families = RevitElements.OfType<RevitFamily>().Where(x => x.CategoryName == categoryName).ToList();
            var familyNames = families.Select(x => x.Name).Distinct().ToList();
            familyNames.Insert(0, "Select All");
            Families = new ObservableCollection<string>(familyNames);
        }

        /// <summary>
        /// Each change refreshes the view immediately, so every keystroke re-filters all rows.
        /// </summary>
        public string SearchText
        {
            get { return searchText; }
            set
            {
                searchText = value;
                OnPropertyChanged("SearchText");
                RefreshProductItemsView();
            }
        }

        public ObservableCollection<string> Categories
        {
            get { return categories; }
            set
            {
                categories = value;
                OnPropertyChanged("Categories");
            }
        }

        public ObservableCollection<string> Classes
        {
            get { return classes; }
            set
            {
                classes = value;
                OnPropertyChanged("Classes");
            }
        }

        public bool FamilyBoxEnabled
        {
            get { return familyBoxEnabled; }
            set
            {
                familyBoxEnabled = value;
                OnPropertyChanged("FamilyBoxEnabled");
            }
        }

        public string SelectedFamily
        {
            get { return selectedFamily; }
            set
            {
                selectedFamily = value;    
                RefreshProductItemsView();
                OnPropertyChanged("SelectedFamily");
            }
        }

        public ObservableCollection<string> Families
        {
            get { return families; }
            set
            {
                families = value;

                OnPropertyChanged("Families");
            }
        }

        /// <summary>
        /// Rebuilds productItemsMap from the given rows, keyed by element, where a later duplicate
        /// key overwrites an earlier one. Unlike LoadFamilies, this also maps any material rows
        /// that are present.
        /// </summary>
        public ObservableCollection<FamilyTypesModel> ProductItems
        {
            get { return productItems; }
            set
            {
                productItems = value;
                productItemsMap.Clear();
                foreach (var item in value)
                {
                    productItemsMap[item.Element] = item;
                }
                OnPropertyChanged("ProductItems");
            }
        }

        /// <summary>
        /// ShowUsedFamilies and ShowUsedFamiliesColour depend on this flag, so their notifications
        /// are raised here too. For example, true gives "Show Unused" in gray.
        /// </summary>
        public bool ShowOnlySelected
        {
            get { return showOnlySelected; }
            set
            {
                showOnlySelected = value;
                OnPropertyChanged("ShowOnlySelected");
                OnPropertyChanged("ShowUsedFamilies");
                OnPropertyChanged("ShowUsedFamiliesColour");
                RefreshProductItemsView();
            }
        }

        /// <summary>
        /// Acts only on a real change. It then notifies every property derived from the mode and
        /// re-filters, which swaps the grid between materials and family/type rows.
        /// </summary>
        public RevitElementType MappingType
        {
            get { return mappingType; }
            set
            {
                if (mappingType != value)
                {
                    mappingType = value;
                    OnPropertyChanged("MappingType");
                    OnPropertyChanged("SectionTextButton");
                    OnPropertyChanged("ProductTypeVisibility");
                    OnPropertyChanged("MaterialTypeVisibility");
                    OnPropertyChanged("HeaderTitle");
                    RefreshProductItemsView();
                }
            }
        }
        /// <summary>
        /// Derived from the mode field, so the MappingType setter raises its notification.
        /// </summary>
        public string HeaderTitle
        {
            get { return mappingType == RevitElementType.Type ? "Family & Type" : "Material"; }
        }

        public string ShowUsedFamilies
        {
            get { return !ShowOnlySelected ? "Hide Unused" : "Show Unused"; }
        }

        public SolidColorBrush ShowUsedFamiliesColour
        {
            get { return !ShowOnlySelected ? greenColour : grayColour; }
        }

        /// <summary>
        /// The button names the other mode, the one it switches to.
        /// </summary>
        public string SectionTextButton
        {
            get { return mappingType == RevitElementType.Material ? "Map to Revit Family" : "Map to Revit Material"; }
        }

        public Visibility ProductTypeVisibility
        {
            get { return mappingType == RevitElementType.Type ? Visibility.Visible : Visibility.Collapsed; }
        }

        public Visibility MaterialTypeVisibility
        {
            get { return mappingType == RevitElementType.Material ? Visibility.Visible : Visibility.Collapsed; }
        }


        public Visibility NoResultsVisibility       
        {
            get { return noResultsVisibility; }
            set
            {
                noResultsVisibility = value;
                OnPropertyChanged("NoResultsVisibility");
            }
        }

        public Visibility DataGridVisibility
        {
            get { return dataGridVisibility; }
            set
            {
                dataGridVisibility = value;
                OnPropertyChanged("DataGridVisibility");
            }
        }

        /// <summary>
        /// Set together with the two visibilities in UpdateNoResultsVisibility. It starts true.
        /// </summary>
        public bool DataGridHit
        {
            get { return dataGridHit; }
            set
            {
                dataGridHit = value;
                OnPropertyChanged("DataGridHit");
            }
        }

        /// <summary>
        /// Public property that holds the value behind SelectedClass. Setting it directly does not
        /// refresh the view.
        /// </summary>
        public string selectedClass { get; private set; }
    }
}
