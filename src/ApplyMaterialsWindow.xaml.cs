/*
 * A WPF page that lets the user assign a product to Revit elements, listed through an
 * ApplyMaterialsViewModel built from the product, the starting element and the full element list.
 * The view model tracks which elements were selected and which were unselected. Applying writes
 * the product to the first group and clears it from the second inside one Revit transaction, then
 * navigates the hosting ProductsFrameWindow to a new ScheduleWindow. Leaving without applying goes
 * back in the navigation history when it can, and asks for confirmation first if any selection is
 * pending.
 */
using ObveRa.Common.Models;
using ObveRa.Common.Utils;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;

namespace ObveRa.Common
{
    public partial class ApplyMaterialsWindow : Page
    {
        /// <summary>
        /// Set once in the constructor and used as the DataContext; every handler reads selection
        /// state and mapping type from it.
        /// </summary>
        public ApplyMaterialsViewModel ViewModel { get; private set; }
        public ObservableCollection<RevitElement> RevitElements { get; set; }

        public ApplyMaterialsWindow(Product product, RevitElement revitElement, List<RevitElement> revitElements)
        {
            AppLogger.Instance.AddInformation("Open Apply Materials Window");
            InitializeComponent();
            // The theme is applied to the first merged dictionary, and that same dictionary is
            // then passed to the view model.
            Theme.ApplyDarkLightMode(Resources.MergedDictionaries[0]);
            RevitElements = new ObservableCollection<RevitElement>(revitElements);
            ViewModel = new ApplyMaterialsViewModel(product, revitElement, revitElements, Resources.MergedDictionaries.First());
            DataContext = ViewModel;

            // The initial layout matches Switch_Section: the material column shows only in
            // Material mode, so the two keynote columns shrink from 250 to 150 to make room.
            if (ViewModel.MappingType == RevitElementType.Material)
            {
                MaterialColumn.Visibility = Visibility.Visible;
                KeynoteTag.Width = 150;
                KeynoteDescription.Width = 150;
            }
            else
            {
                MaterialColumn.Visibility = Visibility.Collapsed;
                KeynoteTag.Width = 250;
                KeynoteDescription.Width = 250;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Changes are pending when either set is non-empty; only then must the user confirm
            // through the warning dialog, whose continue action performs the navigation.
            if (ViewModel.SelectedElements.Any() || ViewModel.UnSelectedElements.Any())
            {
                WarningMessageWindow.Show("Leave without applying changes?", "You will lose all changes you have made", "Continue", () =>
                {
                    ReturnToScheduleWithoutReload();
                });
                // Returns at once so that navigation happens only from the dialog callback, after
                // the user answers.
                return;
            }
            ReturnToScheduleWithoutReload();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this)?.Close();
        }

        private void Switch_Section(object sender, RoutedEventArgs e)
        {
            if (ViewModel.MappingType == RevitElementType.Material)
            {
                // Switching clears the search box so that a filter typed for one mode does not
                // carry over to the other list.
                ViewModel.MappingType = RevitElementType.Type;
                MaterialColumn.Visibility = Visibility.Collapsed;
                searchBarFamilies.Text = string.Empty;

                KeynoteTag.Width = 250;
                KeynoteDescription.Width = 250;
            }
            else
            {
                ViewModel.MappingType = RevitElementType.Material;
                MaterialColumn.Visibility = Visibility.Visible;
                searchBarFamilies.Text = string.Empty;
                KeynoteTag.Width = 150;
                KeynoteDescription.Width = 150;
            }
            // The preview is refreshed after the mode change so that the list reflects the new
            // mapping type.
            ViewModel.UpdatePreview();
        }

        private void Hide_Unused(object sender, RoutedEventArgs e)
        {
            ViewModel.ShowOnlySelected = !ViewModel.ShowOnlySelected;
        }

        private void Schedules_Click(object sender, RoutedEventArgs e)
        {
            ReturnToScheduleWithoutReload();
        }

        private void ApplySelection_Click(object sender, RoutedEventArgs e)
        {
            // Applying needs at least one element to set or to clear; with both sets empty nothing
            // is written and the page stays open.
            if (!ViewModel.SelectedElements.Any() && !ViewModel.UnSelectedElements.Any())
            {
                MessageWindow.Show("You have not selected any elements", false);
                return;
            }

            // Writes to the document first, then opens a new schedule instead of going back, so
            // the schedule is rebuilt from the updated elements.
            ApplyInOneTransaction(ViewModel.SelectedProduct, ViewModel.SelectedElements, ViewModel.UnSelectedElements);
            NavigateFreshScheduleAfterApply();
        }

        /// <summary>
        /// Writes the product on the selected elements and clears it from the unselected ones.
        /// </summary>
        internal static void ApplyInOneTransaction(Product product, IEnumerable<RevitElement> selectedElements, IEnumerable<RevitElement> unselectedElements)
        {
            // Takes the document from the shared collector service, so callers pass no document of
            // their own; being static and internal, it can run without this page.
            Document doc = Startup.RevitCollectorService.GetDocument();
            using (Transaction tr = new Transaction(doc, "Apply Product"))
            {
                tr.Start();
                var failureHandlingOptions = tr.GetFailureHandlingOptions();
                // Failures raised while the transaction runs are routed to
                // IgnoreWarningsPreprocessor before commit.
                failureHandlingOptions.SetFailuresPreprocessor(new IgnoreWarningsPreprocessor());
                tr.SetFailureHandlingOptions(failureHandlingOptions);

                // Selected elements receive the product before unselected ones are cleared; both
                // steps run in the same transaction, so they commit together.
                foreach (var image in selectedElements)
                {
                    image.ApplyProduct(product);
                }
                foreach (var image in unselectedElements)
                {
                    image.ClearProductData(product);
                }
                // If any apply or clear call throws, Commit is skipped and disposing the started
                // transaction rolls back the whole batch.
                tr.Commit();
            }
        }

        private void ReturnToScheduleWithoutReload()
        {
            var window = Window.GetWindow(this) as ProductsFrameWindow;
            var nav = NavigationService.GetNavigationService(this);

            // Going back reuses the existing schedule page without reloading it. This needs the
            // page to be hosted in a ProductsFrameWindow and to have history; otherwise a new
            // schedule is created.
            if (window != null && nav != null && nav.CanGoBack)
            {
                nav.GoBack();
                return;
            }

            NavigateFreshScheduleAfterApply();
        }

        private void NavigateFreshScheduleAfterApply()
        {
            var window = Window.GetWindow(this) as ProductsFrameWindow;
            // The project id is read from the document's extensible storage under the
            // SelectedProjectId key and handed to the new schedule.
            string currentProjectId = Startup.ProjectExtensibleStorage.RetrieveVariableFromDocument("SelectedProjectId");

            // Outside a ProductsFrameWindow no navigation happens.
            if (window != null)
            {
                window.MainFrame.Navigate(new ScheduleWindow(currentProjectId, window, ViewModel.RevitElements));
            }
        }

        private void Clear_Search(object sender, RoutedEventArgs e)
        {
            ViewModel.SearchText = string.Empty;
        }

        private void Grid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Acts only while the search box has keyboard focus, so that a click anywhere outside
            // it drops that focus.
            if (!searchBarFamilies.IsKeyboardFocused)
                return;

            // The element under the pointer is cast with as; if it is not a DependencyObject the
            // result is null, the tree walk returns false and focus is cleared.
            var hit = Mouse.DirectlyOver as DependencyObject;
            if (!IsDescendantOf(searchBarFamilies, hit))
            {
                Keyboard.ClearFocus();
            }
        }

        /// <summary>
        /// Walks up the visual tree from child until it meets parent or runs out of parents; a null
        /// child returns false.
        /// </summary>
        private bool IsDescendantOf(DependencyObject parent, DependencyObject child)
        {
            while (child != null)
            {
                if (child == parent) return true;
                child = VisualTreeHelper.GetParent(child);
            }
            return false;
        }

    }
}
