/*
 * A modal sync dialog that fetches product data for the project id stored in the document, then
 * builds one schedule row per product with linked Revit elements and uploads the rows. When
 * keynotes sync toward Revit, the keynote file is validated and updated before work starts, and
 * classification items are fetched per schedule row. Enabled MH parameters are applied to linked
 * types before rows are built. Progress is shown through ViewModel.SyncTime, and CanCloseWindow
 * blocks every close path while a sync runs. Window placement uses the same anchor scheme as the
 * confirm dialog: hidden, centred on the owner after first layout, and re-centred on resize until
 * the user drags it.
 */
using ObveRa.Common.Models;
using ObveRa.Common.Service;
using ObveRa.Common.Utils;
using Autodesk.Revit.DB;
using Autodesk.Windows;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Point = System.Windows.Point;

namespace ObveRa.Common
{
    public partial class SyncWindow : Window
    {
        public ConfigSyncViewModel ViewModel { get; private set; }

        /// <summary>
        /// Taken from the first merged dictionary's "SecondaryGray" entry and applied to the sync
        /// button while syncing.
        /// </summary>
        private SolidColorBrush grayColour;

        /// <summary>
        /// These flags and _anchor drive the same centring logic as the confirm dialog:
        /// _positioning masks the window's own moves, and _userMoved ends re-centring.
        /// </summary>
        private bool _initialized;
        private bool _userMoved;
        private bool _positioning; // true while PositionFromAnchor moves the window: not a user move
        private bool _madeVisible;
        private Point _anchor;

        public SyncWindow()
        {
            Opacity = 0;
            WindowStartupLocation = WindowStartupLocation.Manual;
            InitializeComponent();
            // Requires the XAML to supply at least one merged dictionary; both this call and the
            // brush lookup index into it directly.
            Theme.ApplyDarkLightMode(Resources.MergedDictionaries[0]);
            ViewModel = new ConfigSyncViewModel(Resources.MergedDictionaries.First()) { ButtonProcess = "Sync" };
            DataContext = ViewModel;
            grayColour = (SolidColorBrush)Resources.MergedDictionaries.First()["SecondaryGray"];

            AttachOwnerToRevit(this);

            LocationChanged += (_, __) =>
            {
                // Only moves after the first centring, and not made by PositionFromAnchor, count
                // as user drags that replace the anchor.
                if (!IsLoaded || ActualWidth <= 0 || ActualHeight <= 0) return;
                if (!_initialized || _positioning) return;

                _userMoved = true;
                _anchor = new Point(Left + ActualWidth / 2.0, Top + ActualHeight / 2.0);
            };

            SizeChanged += (_, __) =>
            {
                // Re-centres on the stored anchor as content changes size, until the user has
                // dragged the window.
                if (!_initialized || _userMoved) return;
                PositionFromAnchor();
            };

            Loaded += (_, __) =>
            {
                // Deferred to Render priority with a forced layout pass, so ActualWidth and
                // ActualHeight are valid before centring and unhiding.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    InvalidateMeasure();
                    UpdateLayout();

                    if (!_initialized)
                    {
                        _anchor = GetRevitCenterDip();
                        PositionFromAnchor();
                        _initialized = true;
                    }
                    else
                    {
                        PositionFromAnchor();
                    }

                    TryMakeVisible();
                }), System.Windows.Threading.DispatcherPriority.Render);
            };
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove may only be called while the left button is down; the check also ignores
            // other buttons.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Continuations after each await resume on the WPF dispatcher, so view-model updates and
        /// Revit transactions in the later steps run on the UI thread.
        /// </summary>
        private async void Action_Click(object sender, RoutedEventArgs e)
        {
            string keynoteFilePath = TypeKeynoteUtils.GetResolvedKeynoteFilePathForSync();
            // Only the exact setting value "ToRevit" enables keynote validation and the
            // classification lookup.
            bool keynoteToRevit = ProjectSettingsService.GetValue("Sync.RevitKeynote") == "ToRevit";

            // Both checks run before the UI enters the syncing state. On failure, this window
            // closes and the settings window opens showing the error, and nothing is fetched or
            // uploaded.
            if (keynoteToRevit)
            {
                string keynoteValidationError = null;

                if (!TypeKeynoteUtils.TryValidateKeynoteFilePath(keynoteFilePath, out keynoteValidationError))
                {
                    Close();
                    new ConfigSyncWindow(keynoteValidationError).ShowDialog();
                    return;
                }

                if (!TypeKeynoteUtils.TryEnsureKeynoteFileUpToDate(keynoteFilePath, out keynoteValidationError))
                {
                    Close();
                    new ConfigSyncWindow(keynoteValidationError).ShowDialog();
                    return;
                }
            }

            // Exceptions from here on are logged and end in the failure message; the keynote
            // checks above are outside this block.
            try
            {
                InitializeSyncUI();

                var projectId = Startup.ProjectExtensibleStorage.RetrieveVariableFromDocument("SelectedProjectId");
                ViewModel.SyncTime = "Refreshing product data from Daldavel";
                var refreshResult = await ScheduleProductRefreshService.RefreshAsync(projectId);
                var revitColumns = refreshResult.CustomColumns;

                // No products, or none with linked elements, ends as a success, which also records
                // the current epoch.
                if (refreshResult.Products == null)
                {
                    FinalizeSyncUI(true);
                    return;
                }

                var products = refreshResult.Products
                    .Where(p => p.RevitElements != null && p.RevitElements.Count > 0)
                    .ToList();

                if (products.Count == 0)
                {
                    FinalizeSyncUI(true);
                    return;
                }

                // Parameters are applied only when the stored project state lists at least one
                // enabled id; a null list skips this step.
                var enabledMhIds = SharedParametersSyncService.ReadProjectState().EnabledParameterIds;
                if (enabledMhIds?.Count > 0)
                {
                    ViewModel.SyncTime = "Applying MH parameters to linked types";
                    var mhDefinitions = await SharedParametersSyncService.GetAvailableParametersAsync(projectId);
                    var applyResult = MhSharedParametersApplyService.ApplyToLinkedTypes(Startup.RevitCollectorService.GetDocument(), mhDefinitions, products);
                }

                // Fetch MasterFormat classification for keynote updates
                Dictionary<string, DTO.MasterFormatItem> mfLookup = null;
                // mfLookup stays null otherwise, and PrepareScheduleRows then passes a null
                // classification item for every product.
                if (keynoteToRevit)
                {
                    ViewModel.SyncTime = "Fetching MasterFormat Classification";
                    mfLookup = await FetchMasterFormatLookupAsync(projectId, products);
                }

                ViewModel.SyncTime = "Preparing Data to Export";
                var dto = PrepareScheduleRows(products, revitColumns, mfLookup, keynoteFilePath);

                ViewModel.SyncTime = "Uploading Data to Daldavel";
                var result = await Startup.ApiService.UpdateScheduleRowsAsync(projectId, dto);
                // The upload's boolean decides between the success and failure messages.
                FinalizeSyncUI(result);
            }
            catch (Exception ex)
            {
                AppLogger.Instance.AddEx(ex, "Sync failed");
                FinalizeSyncUI(false);
            }
        }

        private void ManageSettings_Click(object sender, RoutedEventArgs e)
        {
            Close();
            var configWindow = new ConfigSyncWindow(null);
            configWindow.ShowDialog();
        }


        /// <summary>
        /// Sets CanCloseWindow to false, which Close_Click and Window_Closing check, and hides both
        /// action buttons so a second sync cannot start.
        /// </summary>
        private void InitializeSyncUI()
        {
            Mouse.OverrideCursor = Cursors.Wait;
            ViewModel.CancelButtonVisibility = Visibility.Hidden;
            ViewModel.SyncButtonVisibility = Visibility.Hidden;
            ViewModel.ButtonProcess = "Syncing";
            ViewModel.BrushColorSync = grayColour;
            ViewModel.SyncTime = "Sending data to Daldavel's servers";
            ViewModel.CanCloseWindow = false;
        }

        /// <summary>
        /// Shows the Close button, unlocks closing and restores the cursor; only a successful sync
        /// records the current epoch.
        /// </summary>
        private void FinalizeSyncUI(bool success)
        {
            ViewModel.SyncButtonVisibility = Visibility.Hidden;
            ViewModel.CloseButtonVisibility = Visibility.Visible;

            if (success)
            {
                EpochHelper.SaveCurrentEpoch();
            }

            ViewModel.SyncTime = success ? "Sync complete!" : "Error encountered while syncing. Please try again.";
            ViewModel.CanCloseWindow = true;
            Mouse.OverrideCursor = null;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            if (!ViewModel.CanCloseWindow)
            {
                MessageWindow.Show("Wait until the Sync function ends", false);
            }
            else
            {
                Close();
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancels every close attempt while syncing, including ones from the title bar or
            // system menu.
            if (!ViewModel.CanCloseWindow)
            {
                e.Cancel = true;
                MessageWindow.Show("Wait until the Sync function ends", false);
            }
        }


        /// <summary>
        /// Sync settings are read once, and rows follow product order. Progress reads, for example,
        /// "Processing data of product 3/10" for i = 2 with ten products. Each product's linked
        /// elements are written to inside a transaction before its columns are built.
        /// </summary>
        private DTO.RowListDTO PrepareScheduleRows(List<Product> products, List<ScheduleCustomColumn> columns, Dictionary<string, DTO.MasterFormatItem> masterFormatLookup, string keynoteFilePath)
        {
            var rows = new List<ScheduleRow>();
            var syncSettings = SyncDirectionService.SyncSettings.Read();

            for (int i = 0; i < products.Count; i++)
            {
                ViewModel.SyncTime = $"Processing data of product {i + 1}/{products.Count}";
                var product = products[i];
                var linkedElements = LinkedElements.GetLinkedElements(product);
                var linkedInstances = LinkedElements.GetLinkedInstances(linkedElements);
                var materials = LinkedElements.GetMaterials(linkedElements);

                DTO.MasterFormatItem mfItem = null;
                // A null scheduleRowId is looked up as an empty key because Dictionary rejects
                // null keys; a missing lookup or key leaves mfItem null.
                masterFormatLookup?.TryGetValue(product.scheduleRowId ?? "", out mfItem);

                ApplyProductInfo(product, linkedElements);

                var row = new ScheduleRow
                {
                    scheduleRowId = product.scheduleRowId,
                    columns = SyncDirectionService.BuildColumns(syncSettings, columns, linkedElements, linkedInstances, materials,
                        product, mfItem, keynoteFilePath)
                };
                rows.Add(row);
            }

            return new DTO.RowListDTO { Rows = rows };
        }

        /// <summary>
        /// Only Material and Type elements receive product values; if none exist, no transaction is
        /// opened. One transaction per product carries IgnoreWarningsPreprocessor as its failures
        /// preprocessor. If ApplyProduct throws, the transaction is disposed uncommitted and its
        /// changes are rolled back.
        /// </summary>
        private void ApplyProductInfo(Product product, List<RevitElement> linkElm)
        {
            var elements = linkElm
                .Where(e => e.ElementType == RevitElementType.Material || e.ElementType == RevitElementType.Type)
                .ToList();

            if (!elements.Any()) return;

            using (var tx = new Transaction(Startup.RevitCollectorService.GetDocument(), "Apply Product Info"))
            {
                tx.Start();
                var failureOptions = tx.GetFailureHandlingOptions();
                failureOptions.SetFailuresPreprocessor(new IgnoreWarningsPreprocessor());
                tx.SetFailureHandlingOptions(failureOptions);

                foreach (var elm in elements)
                {
                    elm.ApplyProduct(product);
                }

                tx.Commit();
            }
        }

        private async System.Threading.Tasks.Task<Dictionary<string, DTO.MasterFormatItem>> FetchMasterFormatLookupAsync(string projectId, List<Product> products)
        {
            // Collects distinct non-blank row ids; with none, an empty map is returned without
            // calling the API.
            var scheduleRowIds = products
                .Where(p => !string.IsNullOrWhiteSpace(p.scheduleRowId) && p.RevitElements != null && p.RevitElements.Count > 0)
                .Select(p => p.scheduleRowId)
                .Distinct()
                .ToList();

            if (scheduleRowIds.Count == 0)
                return new Dictionary<string, DTO.MasterFormatItem>();

            var response = await Startup.ApiService.FetchMasterFormatTreeAsync(projectId, scheduleRowIds);

            if (response?.Items == null)
                return new Dictionary<string, DTO.MasterFormatItem>();

            // Blank ids from the response are dropped. A duplicate ScheduleRowId makes
            // ToDictionary throw, and Action_Click's catch turns that into a failed sync.
            return response.Items
                .Where(item => !string.IsNullOrWhiteSpace(item.ScheduleRowId))
                .ToDictionary(item => item.ScheduleRowId, item => item);
        }

        private static void AttachOwnerToRevit(Window window)
        {
            // Prefers the Revit main window handle and falls back to the process main window, so
            // the dialog stays above its host.
            IntPtr ownerHandle = ComponentManager.ApplicationWindow;
            if (ownerHandle == IntPtr.Zero)
            {
                ownerHandle = Process.GetCurrentProcess().MainWindowHandle;
            }

            WindowInteropHelper interop = new WindowInteropHelper(window);
            interop.Owner = ownerHandle;
        }

        private Point GetRevitCenterDip()
        {
            // Converts the owner's physical-pixel rectangle to DIPs before averaging the corners:
            // at 125% scale, 0,0,2000,1000 gives centre 800,400. Without an owner handle, the
            // work-area centre is used.
            IntPtr ownerHandle = new WindowInteropHelper(this).Owner;
            if (ownerHandle == IntPtr.Zero || !GetWindowRect(ownerHandle, out RECT rect))
            {
                return new Point(
                    SystemParameters.WorkArea.Left + SystemParameters.WorkArea.Width / 2.0,
                    SystemParameters.WorkArea.Top + SystemParameters.WorkArea.Height / 2.0);
            }

            var source = PresentationSource.FromVisual(this);
            Matrix deviceToDip = source?.CompositionTarget != null
                ? source.CompositionTarget.TransformFromDevice
                : Matrix.Identity;

            var topLeftDip = deviceToDip.Transform(new Point(rect.Left, rect.Top));
            var bottomRightDip = deviceToDip.Transform(new Point(rect.Right, rect.Bottom));

            return new Point(
                (topLeftDip.X + bottomRightDip.X) / 2.0,
                (topLeftDip.Y + bottomRightDip.Y) / 2.0);
        }
        private void PositionFromAnchor()
        {
            // Skipped until a real size exists; the _positioning flag keeps the resulting
            // LocationChanged events from counting as a user drag.
            if (ActualWidth <= 0 || ActualHeight <= 0) return;
            _positioning = true;
            Left = _anchor.X - ActualWidth / 2.0;
            Top = _anchor.Y - ActualHeight / 2.0;
            _positioning = false;
        }

        private void TryMakeVisible()
        {
            // Unhides the window once, after its first centring.
            if (_madeVisible) return;
            Opacity = 1.0;
            _madeVisible = true;
        }
        /// <summary>
        /// Win32 RECT layout in physical pixels, filled by GetWindowRect.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
    }
}
