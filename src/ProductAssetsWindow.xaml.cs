using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using ObveRa.Common.Models;
using ObveRa.Common.ScheduleView;
using ObveRa.Common.Utils;
using Point = System.Windows.Point;

namespace ObveRa.Common
{
    /// <summary>
    /// The schedule products for one Revit element (family, type or material): one is chosen for
    /// it and applied, then the host goes back to the Revit assets.
    /// </summary>
    public partial class ProductAssetsWindow : Page
    {
        public ProductsAssetsViewModel ViewModel { get; private set; }
        private readonly string projectId;

        public ProductAssetsWindow(string projectId, RevitElement revitElement, Product product, List<RevitElement> revitElements, List<Product> products, List<ScheduleCustomColumn> customProp)
        {
            AppLogger.Instance.AddInformation("Open Product Assets Window");
            InitializeComponent();
            Theme.ApplyDarkLightMode(Resources.MergedDictionaries[0]);
            this.projectId = projectId;
            ViewModel = new ProductsAssetsViewModel(projectId, Resources.MergedDictionaries.First(), revitElement, revitElements, products, customProp, product);
            ViewModel.OpenApplyMaterialsRequested += ViewModel_OpenApplyMaterialsRequested;
            ViewModel.CloseRequested += ViewModel_CloseRequested;
            DataContext = ViewModel;

            // A tag switched off in the settings has no header, and its column is hidden.
            ShowTagColumns();
            ViewModel.PropertyChanged += (_, __) => ShowTagColumns();
        }

        private void ShowTagColumns()
        {
            Tag01Column.Visibility = ViewModel.Tag01Visibility;
            Tag02Column.Visibility = ViewModel.Tag02Visibility;
            Tag03Column.Visibility = ViewModel.Tag03Visibility;
        }

        /// <summary>
        /// Applies the choice the way the Map Materials page does, in one transaction.
        /// </summary>
        private void ApplySelection_Click(object sender, RoutedEventArgs e)
        {
            if (!ViewModel.SelectedElements.Any() && !ViewModel.UnSelectedElements.Any())
            {
                MessageWindow.Show("You have not selected any product", false);
                return;
            }

            ApplyMaterialsWindow.ApplyInOneTransaction(ViewModel.SelectedProduct, ViewModel.SelectedElements, ViewModel.UnSelectedElements);
            ViewModel.SelectionApplied();
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.SelectedElements.Any() || ViewModel.UnSelectedElements.Any())
            {
                WarningMessageWindow.Show("Leave without applying changes?", "You will lose all changes you have made", "Continue", () =>
                {
                    ViewModel.ReturnToRevitAssets();
                });
                return;
            }
            ViewModel.ReturnToRevitAssets();
        }

        /// <summary>
        /// Nothing was applied, so the Revit assets page is shown again as it was, when the frame
        /// still holds it.
        /// </summary>
        private void ViewModel_OpenApplyMaterialsRequested(object sender, OpenApplyMaterialsEventArgs e)
        {
            var nav = NavigationService.GetNavigationService(this);
            if (nav != null && nav.CanGoBack)
            {
                nav.GoBack();
                return;
            }
            NavigateFreshRevitAssets();
        }

        /// <summary>
        /// After an apply, a new Revit assets page shows the links just written.
        /// </summary>
        private void ViewModel_CloseRequested(object sender, EventArgs e)
        {
            NavigateFreshRevitAssets();
        }

        private void NavigateFreshRevitAssets()
        {
            if (Window.GetWindow(this) is ScheduleFrameWindow window)
            {
                window.MainFrame.Navigate(new RevitAssetsWindow(projectId, window, ViewModel.PreviewItem.RevitElemType));
            }
        }

        /// <summary>
        /// Opens the filter and sort popup of the tag column named by the button's Tag, below the
        /// button.
        /// </summary>
        private void Filter_Button(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;
            TagColumn tag = (TagColumn)button.Tag;

            // The option lists exist only once a schedule's products have loaded.
            var items = ViewModel.GetTagElements(tag) ?? new List<CheckableItem>();
            var window = new FilterSortWindow(items, ViewModel.SortedItem.GetColumnFlags(tag), this, tag);

            Point below = button.PointToScreen(new Point(0, button.ActualHeight));
            DpiScale dpi = VisualTreeHelper.GetDpi(button);
            window.Owner = Window.GetWindow(this);
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = below.X / dpi.DpiScaleX;
            window.Top = below.Y / dpi.DpiScaleY;
            window.Show();
        }
    }
}
