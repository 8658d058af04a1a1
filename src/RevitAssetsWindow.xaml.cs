/*
 * Hosts the asset-mapping view model as a page, toggles columns, header text and keynote widths
 * between material and family-and-type modes, and keeps a wait cursor up until product items
 * finish loading. The constructor sets the wait cursor. If items are already present, it clears
 * the cursor right away. Otherwise each collection change restarts a 500 ms polling timer that
 * clears the cursor once items exist, once an empty collection has been quiet for 2 s, or after 30
 * s. Closing and mode switching are refused while ViewModel.CanCloseWindow is false, and an
 * apply-materials request navigates the parent frame to a product page.
 */
using ObveRa.Common.Mapping;
using ObveRa.Common.Models;
using ObveRa.Common.ScheduleView;
using ObveRa.Common.Utils;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObveRa.Common
{
    /// <summary>
    /// Interaction logic for RevitAssetsWindow.xaml
    /// </summary>
    public partial class RevitAssetsWindow : Page
    {
        /// <summary>
        /// Bound as DataContext; every handler below reads or drives the page state through it.
        /// </summary>
        public RevitAssetMappingViewModel ViewModel { get; private set; }
        private Window parentWindow;
        /// <summary>
        /// Timestamp of the latest ProductItems change, shared between the change handler and the
        /// timer tick that measures quiet time from it.
        /// </summary>
        private DateTime lastCollectionChangeTime = DateTime.Now;
        /// <summary>
        /// Created lazily on the first collection change and set back to null when loading is
        /// judged complete, so the next change builds a fresh timer.
        /// </summary>
        private DispatcherTimer loadingTimer;
        /// <summary>
        /// Upper bound on quiet time after the last change before the cursor is released regardless
        /// of collection state.
        /// </summary>
        private const int MaxLoadingTimeoutSeconds = 30; 
        /// <summary>
        /// Quiet time an empty collection must reach before loading is treated as finished with no
        /// items.
        /// </summary>
        private const int EmptyCollectionWaitSeconds = 2; 
        private string selectedProjectId;
        private RevitElementType revitType;

        public RevitAssetsWindow(string selectedProjectId, Window window, RevitElementType revitType = RevitElementType.Type)
        {
            AppLogger.Instance.AddInformation($"Open Revit Asset Mapping");

            InitializeComponent();

            // The theme targets the first merged dictionary, the same one handed to the view
            // model, and is applied again after Loaded.
            Theme.ApplyDarkLightMode(Resources.MergedDictionaries[0]);

            this.KeepAlive = false;

            this.Cursor = Cursors.Wait;
            // OverrideCursor applies to the whole application, so it must be reset to null later
            // or the wait cursor stays everywhere.
            System.Windows.Input.Mouse.OverrideCursor = Cursors.Wait;

            // Garder la référence à la fenêtre parent
            this.parentWindow = window;
            this.selectedProjectId = selectedProjectId;

            this.revitType = revitType;

            // Initialiser le ViewModel avec les ressources de la fenêtre actuelle
            ViewModel = new RevitAssetMappingViewModel(
                selectedProjectId,
                Resources.MergedDictionaries.First(),
                revitType
            );

            // Définir le DataContext de la page
            DataContext = ViewModel;

            // Connecter l'événement Close
            ViewModel.CloseRequested += ViewModel_CloseRequested;

            // Souscrire à l'événement OpenApplyMaterialsRequested
            ViewModel.OpenApplyMaterialsRequested += ViewModel_OpenApplyMaterialsRequested;

            // Material mode shows the material column, hides the highlight column and narrows both
            // keynote columns to 100; Switch_Section applies the same two layouts when toggling.
            if (ViewModel.MappingType == RevitElementType.Material)
            { 
                this.MaterialColumn.Visibility = Visibility.Visible;
                this.HighlightColumn.Visibility = Visibility.Collapsed;
                MainHeader.Text = "Material";

                KeynoteTag.Width = 100;
                KeynoteDescription.Width = 100;

            } else
            { 
                this.MaterialColumn.Visibility = Visibility.Collapsed;
                this.HighlightColumn.Visibility = Visibility.Visible;
                MainHeader.Text = "Family & Type";
                KeynoteTag.Width = 150;
                KeynoteDescription.Width = 150;

            }

            lastCollectionChangeTime = DateTime.Now;

            if (ViewModel.ProductItems != null)
            {
                // Subscribing before the count check means later reloads still reach the timer
                // logic even when cached data is already present.
                ViewModel.ProductItems.CollectionChanged += ProductItems_CollectionChanged;

                if (ViewModel.ProductItems.Count > 0) // if data are arelady ready ( cached version )
                {
                    // Background priority lets pending layout and render work run before the
                    // cursor is restored.
                    Dispatcher.BeginInvoke(() => {
                        Cursor = Cursors.Arrow;
                        Mouse.OverrideCursor = null;
                    }, DispatcherPriority.Background);

                }
              
            }

            // The theme is reapplied once the page is loaded; see the Loaded handler.
            this.Loaded += RevitAssetsWindow_Loaded;

        }

        /// <summary>
        /// Each change stamps the time and restarts the timer, so polling only judges completion
        /// after the collection has settled. Example: items are cleared at t=0; ticks near 0.5, 1.0
        /// and 1.5 s see an empty collection quiet for under 2 s, and the tick near 2.0 s releases
        /// the cursor. If items arrive instead, the first tick after 500 ms releases it.
        /// </summary>
        private void ProductItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            lastCollectionChangeTime = DateTime.Now;

            if (loadingTimer == null)
            {
                // THIS HANDLE CASE OF BIG CATALOG WHERE WE HAD TO WAIT 00:30s
               
                loadingTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(500) // On verifie toutes les 500ms
                };

                // The tick closure reads the loadingTimer field rather than its sender, which is
                // why the field is nulled only after Stop.
                loadingTimer.Tick += (s, args) => {
                    bool loadingComplete = false;

                    if (ViewModel.ProductItems != null)
                    {
                        double secondsSinceLastChange = (DateTime.Now - lastCollectionChangeTime).TotalSeconds;

                        // Cas 1: La collection contient des items
                        if (ViewModel.ProductItems.Count > 0)
                        {
                            loadingComplete = true;
                        }

                        // Cas 2: La collection est vide mais a attendu assez longtemps
                        else if (secondsSinceLastChange >= EmptyCollectionWaitSeconds)
                        {
                            loadingComplete = true;
                        }

                    }

                    // Verification du timeout general
                    if ((DateTime.Now - lastCollectionChangeTime).TotalSeconds > MaxLoadingTimeoutSeconds)
                    {
                        // Both branches above fire within about 2 s whenever ProductItems is
                        // non-null, so this limit only matters when ProductItems is null at tick
                        // time.
                        loadingComplete = true;
                    }

                    if (loadingComplete)
                    {
                        Cursor = Cursors.Arrow;
                        Mouse.OverrideCursor = null;
                        loadingTimer.Stop();
                        // Clearing the field lets a later reload start a new timer with its own
                        // handler instead of reusing a stopped one.
                        loadingTimer = null;
                    }
                };
            }

            // Stop then Start resets the interval, so the first tick comes 500 ms after the most
            // recent change, not after the first.
            loadingTimer.Stop();
            loadingTimer.Start();

        }

        private void RevitAssetsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(() => {

                // Deferred to Background priority so it runs after the page's own loading work.
                Theme.ApplyDarkLightMode(Resources.MergedDictionaries[0]);

            }, DispatcherPriority.Background);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {

            // While mapping is running the view model reports it cannot close, and the user gets a
            // message instead.
            if (!ViewModel.CanCloseWindow)
            {
                MessageWindow.Show("Wait until the Mapping function ends", false);

                return;
            }

            // The page closes its hosting window, not just itself; the null check covers a page
            // that is not hosted in any window.
            var window = Window.GetWindow(this);
            window?.Close();

        }

        /// <summary>
        /// A close requested by the view model skips the CanCloseWindow check that the button path
        /// applies.
        /// </summary>
        private void ViewModel_CloseRequested(object sender, EventArgs e)
        {
            var window = Window.GetWindow(this);
            window?.Close();
        }

        /// <summary>
        /// Flips MappingType between Material and Type, applies the matching column layout, clears
        /// the search box, and asks the view model for a new preview.
        /// </summary>
        private void Switch_Section(object sender, RoutedEventArgs e)
        {
            if (!ViewModel.CanCloseWindow)
            {
                MessageWindow.Show("Wait until the Mapping function ends", false);

                return;
            }

            if (ViewModel.MappingType == RevitElementType.Material)
            {
                ViewModel.MappingType = RevitElementType.Type;

                this.MaterialColumn.Visibility = Visibility.Collapsed;
                this.HighlightColumn.Visibility = Visibility.Visible;
           
                searchBarFamilies.Text = string.Empty;
                MainHeader.Text = "Family & Type";

                KeynoteTag.Width = 150;
                KeynoteDescription.Width = 150;

            } else
            {
                ViewModel.MappingType = RevitElementType.Material;

                this.MaterialColumn.Visibility = Visibility.Visible;
                this.HighlightColumn.Visibility = Visibility.Collapsed;
             
                searchBarFamilies.Text = string.Empty;
                MainHeader.Text = "Material";
                KeynoteTag.Width = 100;
                KeynoteDescription.Width = 100;

            }

            ViewModel.UpdatePreview();

        }

        private void Hide_Unused(object sender, RoutedEventArgs e)
        {
            // Toggles the filter each click; the view model decides what the flag hides.
            ViewModel.ShowOnlySelected = !ViewModel.ShowOnlySelected;
        }

        private void Clear_Search(object sender, RoutedEventArgs e)
        {
            ViewModel.SearchText = string.Empty;
        }

        /// <summary>
        /// Clicking anywhere outside the focused search box takes keyboard focus away from it. The
        /// target is read from Mouse.DirectlyOver, not from the event arguments.
        /// </summary>
        private void Grid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Si la TextBox n'a pas le focus, on ne fait rien
            if (!searchBarFamilies.IsKeyboardFocused)
                return;

            // Récupérer l'élément sous la souris
            var originalSource = Mouse.DirectlyOver as DependencyObject;

            // Vérifie si la source du clic est ou est contenue dans la TextBox
            if (!IsDescendantOf(searchBarFamilies, originalSource))
            {
                Keyboard.ClearFocus();
            }
        }

        // Méthode utilitaire pour voir si un objet est descendant d’un autre
        private bool IsDescendantOf(DependencyObject parent, DependencyObject child)
        {
            // Walks up the visual tree from child; child itself counts as a match, so a click
            // directly on the TextBox returns true.
            while (child != null)
            {
                if (child == parent)
                    return true;

                child = VisualTreeHelper.GetParent(child);
            }
            return false;
        }

        private void ViewModel_OpenApplyMaterialsRequested(object sender, OpenApplyMaterialsEventArgs e)
        {
            // Naviguer vers ProductAssetsWindow
            var scheduleFrame = parentWindow as ScheduleFrameWindow;
            // If the parent is not a ScheduleFrameWindow, the cast yields null and no navigation
            // happens.
            scheduleFrame?.MainFrame.Navigate(new ProductAssetsWindow(e.ProjectId, e.RevitElement, e.Product, e.RevitElements, e.Products, e.CustomProp));
        }
     
    }
}
