/*
 * A modal confirmation dialog that lists new and existing field names, shows an editable
 * shared-parameters file path with an optional file error, and reports the user's choice as true,
 * false or null. The window starts fully transparent and owned by the host Revit window. After its
 * first layout pass, the window is centred on the owner's screen rectangle and only then made
 * opaque. The desired centre is kept in _anchor. Size changes re-centre on it until the user drags
 * the window, after which LocationChanged records the dragged centre instead.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Autodesk.Windows;
using WinForms = System.Windows.Forms;
using ObveRa.Common.Utils;
using static ObveRa.Common.Utils.VisualTreeSearch;

namespace ObveRa.Common
{
    public partial class LoadMhParamsConfirmWindow : Window
    {
        /// <summary>
        /// Matches the Win32 RECT layout of four ints in physical screen pixels; sequential layout
        /// lets the out parameter marshal field by field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        /// <summary>
        /// Returns false when the handle's bounds cannot be read, and GetRevitCenterDip then falls
        /// back to the work area.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        /// <summary>
        /// Stays false until Loaded has computed the first anchor; before that, LocationChanged and
        /// SizeChanged do nothing.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Once set by a drag, SizeChanged stops re-centring, so a moved window keeps the spot the
        /// user chose.
        /// </summary>
        private bool _userMoved;
        private bool _positioning; // true while PositionFromAnchor moves the window: not a user move
        private bool _madeVisible;
        /// <summary>
        /// Desired window centre in device-independent pixels; Left and Top are derived from it by
        /// subtracting half the actual size.
        /// </summary>
        private Point _anchor;

        public LoadMhParamsConfirmViewModel ViewModel { get; private set; }
        /// <summary>
        /// Left null unless a button handler sets it, so closing the window any other way makes
        /// Show return null.
        /// </summary>
        public bool? Result { get; private set; }

        public LoadMhParamsConfirmWindow()
        {
            // Hidden until positioned, so the window never appears briefly at an uncentred spot.
            Opacity = 0;
            WindowStartupLocation = WindowStartupLocation.Manual;
            InitializeComponent();

            if (Resources.MergedDictionaries.Count > 0)
            {
                Theme.ApplyDarkLightMode(Resources.MergedDictionaries[0]);
            }

            ViewModel = new LoadMhParamsConfirmViewModel();
            DataContext = ViewModel;

            AttachOwnerToRevit(this);

            LocationChanged += (_, __) =>
            {
                // Moves reported before load or while the size is still zero cannot give a
                // meaningful centre.
                if (!IsLoaded || ActualWidth <= 0 || ActualHeight <= 0) return;
                if (!_initialized || _positioning) return;

                _userMoved = true;
                // Example: Left 100 and ActualWidth 400 give an anchor X of 300.
                _anchor = new Point(Left + ActualWidth / 2.0, Top + ActualHeight / 2.0);
            };

            SizeChanged += (_, __) =>
            {
                // Keeps the centre fixed as content resizes: with anchor X 800, a width change
                // from 300 to 500 moves Left from 650 to 550.
                if (!_initialized || _userMoved) return;
                PositionFromAnchor();
            };

            Loaded += (_, __) =>
            {
                // Runs at Render priority after Loaded, and forces a measure and layout pass, so
                // ActualWidth and ActualHeight are real before centring.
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

        /// <summary>
        /// Null collections become empty and null strings become empty text before the view model
        /// is filled. ShowDialog then blocks until the window closes.
        /// </summary>
        public static bool? Show(IEnumerable<string> newFields, IEnumerable<string> existingFields, string sharedParamsFilePath, bool hasFileAccessError, string fileErrorMessage, out string resolvedSharedParamsFilePath, System.Windows.Window owner = null)
        {
            var window = new LoadMhParamsConfirmWindow();
            RevitWindowHelper.PrepareDialog(window);
            if (owner != null) window.Owner = owner;
            window.ViewModel.NewFields = newFields ?? Enumerable.Empty<string>();
            window.ViewModel.ExistingFields = existingFields ?? Enumerable.Empty<string>();
            window.ViewModel.HasFileAccessError = hasFileAccessError;
            window.ViewModel.FileErrorMessage = fileErrorMessage ?? string.Empty;
            window.ViewModel.SharedParamsFilePath = sharedParamsFilePath ?? string.Empty;
            window.ShowDialog();
            // Read after the dialog closes, so it includes typed edits and browse results whatever
            // Result is.
            resolvedSharedParamsFilePath = window.ViewModel.SharedParamsFilePath?.Trim() ?? string.Empty;
            return window.Result;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Result = false;
            Close();
        }

        private void AppendAndLoad_Click(object sender, RoutedEventArgs e)
        {
            Result = true;
            Close();
        }

        private void MhBrowse_Click(object sender, RoutedEventArgs e)
        {
            using (var openFileDialog = new WinForms.OpenFileDialog())
            {
                openFileDialog.Title = "Select Shared Parameters File";
                openFileDialog.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
                openFileDialog.FilterIndex = 1;
                openFileDialog.RestoreDirectory = true;
                // A file that does not exist yet may be chosen, but its folder must exist.
                openFileDialog.CheckFileExists = false;
                openFileDialog.CheckPathExists = true;
                openFileDialog.Multiselect = false;

                var currentPath = ViewModel.SharedParamsFilePath;
                // Seeds the dialog from the current path: an existing file preselects its folder
                // and name, otherwise only an existing folder is used. Any exception while seeding
                // is ignored, and the dialog opens without a start location.
                if (!string.IsNullOrWhiteSpace(currentPath))
                {
                    try
                    {
                        if (System.IO.File.Exists(currentPath))
                        {
                            openFileDialog.InitialDirectory = System.IO.Path.GetDirectoryName(currentPath);
                            openFileDialog.FileName = System.IO.Path.GetFileName(currentPath);
                        }
                        else
                        {
                            var dir = System.IO.Path.GetDirectoryName(currentPath);
                            if (!string.IsNullOrWhiteSpace(dir) && System.IO.Directory.Exists(dir))
                                openFileDialog.InitialDirectory = dir;
                        }
                    }
                    catch
                    {
                    }
                }

                // Any result other than OK leaves the path unchanged.
                var result = RevitWindowHelper.ShowWinFormsDialog(this, openFileDialog);
                if (result != WinForms.DialogResult.OK)
                    return;

                var selectedPath = openFileDialog.FileName;
                if (string.IsNullOrWhiteSpace(selectedPath))
                {
                    MessageWindow.Show("Please select a valid path", false);
                    return;
                }

                ViewModel.SharedParamsFilePath = selectedPath;
            }
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Presses that start inside a button are left to the button, so buttons placed on the
            // draggable border still click.
            if (e.OriginalSource is DependencyObject depObj && FindAncestor<ButtonBase>(depObj) != null)
            {
                return;
            }

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void TryMakeVisible()
        {
            if (_madeVisible) return;
            Opacity = 1.0;
            _madeVisible = true;
        }

        private void PositionFromAnchor()
        {
            if (ActualWidth <= 0 || ActualHeight <= 0) return;
            // _positioning brackets the Left and Top writes so the LocationChanged events they
            // raise are not taken for a user drag.
            _positioning = true;
            Left = _anchor.X - ActualWidth / 2.0;
            Top = _anchor.Y - ActualHeight / 2.0;
            _positioning = false;
        }

        private static void AttachOwnerToRevit(Window window)
        {
            // Prefers the Revit main window handle and falls back to the process main window.
            // Setting Owner on the interop helper sets the native owner before the window is
            // shown.
            IntPtr ownerHandle = ComponentManager.ApplicationWindow;
            if (ownerHandle == IntPtr.Zero)
            {
                ownerHandle = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            }

            var interop = new WindowInteropHelper(window)
            {
                Owner = ownerHandle
            };
        }

        private Point GetRevitCenterDip()
        {
            // GetWindowRect yields physical pixels and TransformFromDevice converts them to DIPs.
            // Example: at 150% scale, 0,0,1920,1080 becomes 0,0,1280,720 with centre 640,360.
            // Without an owner, the work-area centre is used, and without a composition target the
            // identity matrix leaves pixels unchanged.
            IntPtr ownerHandle = new WindowInteropHelper(this).Owner;
            if (ownerHandle == IntPtr.Zero || !GetWindowRect(ownerHandle, out var rect))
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
    }
}
