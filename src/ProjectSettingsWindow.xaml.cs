/*
 * Shows a project settings dialog bound to a ProjectViewModel built from the given projects, and
 * lets the user unlink the current project. The constructor makes the window transparent, sets the
 * host application's main window as its owner, and wires three handlers. LocationChanged,
 * SizeChanged and a deferred Loaded handler together centre the window on that owner, keep the
 * centre while it resizes, and stop recentring after a user drag. Unlinking runs through a
 * confirmation dialog, the API service, the configuration, the document's extensible storage and a
 * save or sync, in that order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using ObveRa.Common.Models;
using ObveRa.Common.Services.Revit;
using ObveRa.Common.Utils;
using Autodesk.Windows;
using MessageBox = System.Windows.MessageBox;

namespace ObveRa.Common
{
    public partial class ProjectSettingsWindow : Window
    {
        public ProjectViewModel ViewModel { get; private set; }
        
        private bool _initialized;
        private bool _userMoved;
        private bool _positioning; // true while PositionFromAnchor moves the window: not a user move
        private bool _madeVisible;

        private Point _anchor;
        
        public ProjectSettingsWindow(List<Project> projectsList, Project selectedProject)
        {
            AppLogger.Instance.AddInformation("Open Project Settings Window");
            // Kept at zero until TryMakeVisible, so the window is not seen before it is centred.
            Opacity = 0;
            
            InitializeComponent();
            
            ViewModel = new ProjectViewModel(projectsList, selectedProject);
            DataContext = ViewModel;
            
            Theme.ApplyDarkLightMode(Resources.MergedDictionaries[0]);
            // Runs before Loaded so that GetRevitCenterDip finds an owner handle to centre on.
            AttachOwnerToRevit(this);
            
            // Track user movement
            LocationChanged += (_, __) =>
            {
                if (!IsLoaded || ActualWidth <= 0 || ActualHeight <= 0)
                    return;

                // Ignores moves made before the first centring and moves made by
                // PositionFromAnchor, so only real drags set _userMoved.
                if (!_initialized || _positioning)
                    return;

                _userMoved = true;

                _anchor = new Point(
                    Left + ActualWidth / 2,
                    Top + ActualHeight / 2
                );
            };
            
            // Preserve center when size changes
            SizeChanged += (_, __) =>
            {
                // After a user drag, the window keeps its dragged position when its content
                // resizes.
                if (!_initialized || _userMoved)
                    return;

                PositionFromAnchor();
            };
            
            Loaded += (_, __) =>
            {
                // Deferred at Loaded priority, with a forced layout pass first, so the actual size
                // is known before centring.
                Dispatcher.BeginInvoke(() =>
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

                }, DispatcherPriority.Loaded);
            };
        }
        
        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
        
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        
        private void Unlink_Click(object sender, RoutedEventArgs e)
        {
            WarningMessageWindow.Show("Unlink Project?", "This will remove the link to your Daldavel project. All mapping between products will be lost (any data will be preserved) This cannot be undone.", "Unlink", async () =>
            {
                // On failure, the stored project id and the document storage are left as they were
                // and the window stays open.
                if (!await Startup.ApiService.UnlinkProject(ConfigurationManager.SelectedProjectId))
                {
                    MessageWindow.Show("Failed to unlink project. Please check logs.");
                    return;
                }
                    
                // Clear the in-memory selection, remove the id from the document, then save or
                // sync so the removal is written to the model.
                ConfigurationManager.SelectedProjectId = null;
                Startup.ProjectExtensibleStorage.RemoveVariableFromDocument("SelectedProjectId");
                RevitDocumentHelper.SaveOrSyncWithCentral();

                MessageWindow.Show("Project Unlinked Successfully");
                Close();
            });
        }
        
        private void TryMakeVisible()
        {
            if (_madeVisible)
                return;

            // Runs once; later loads do not change the opacity again.
            Opacity = 1;
            _madeVisible = true;
        }
        
        private void PositionFromAnchor()
        {
            if (ActualWidth <= 0 || ActualHeight <= 0)
                return;

            _positioning = true;
            // Example: anchor (640, 360) and a 500×300 window give Left 390, Top 210.
            Left = _anchor.X - ActualWidth / 2;
            Top = _anchor.Y - ActualHeight / 2;
            _positioning = false;
        }
        
        private static void AttachOwnerToRevit(Window window)
        {
            // Prefer the Revit main window handle from Autodesk.Windows; if it is zero, fall back
            // to the current process's main window.
            IntPtr hwnd = ComponentManager.ApplicationWindow;
            if (hwnd == IntPtr.Zero)
                hwnd = Process.GetCurrentProcess().MainWindowHandle;

            new WindowInteropHelper(window).Owner = hwnd;
            // A manual startup location leaves placement to PositionFromAnchor.
            window.WindowStartupLocation = WindowStartupLocation.Manual;
        }
        
        private Point GetRevitCenterDip()
        {
            var owner = new WindowInteropHelper(this).Owner;

            if (owner == IntPtr.Zero)
                return new Point(
                    SystemParameters.WorkArea.Left + SystemParameters.WorkArea.Width / 2,
                    SystemParameters.WorkArea.Top + SystemParameters.WorkArea.Height / 2);

            // A missing owner and a failed GetWindowRect both fall back to the centre of the
            // primary work area.
            if (!GetWindowRect(owner, out RECT r))
                return new Point(
                    SystemParameters.WorkArea.Left + SystemParameters.WorkArea.Width / 2,
                    SystemParameters.WorkArea.Top + SystemParameters.WorkArea.Height / 2);
            
            // Convert the owner's pixel rectangle to device-independent units before averaging its
            // corners; with no composition target the pixels are used as they are.
            var source = PresentationSource.FromVisual(this);
            Matrix m = source?.CompositionTarget != null
                ? source.CompositionTarget.TransformFromDevice
                : Matrix.Identity;

            Point tl = m.Transform(new Point(r.Left, r.Top));
            Point br = m.Transform(new Point(r.Right, r.Bottom));

            return new Point((tl.X + br.X) / 2, (tl.Y + br.Y) / 2);
        }
        
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        /// <summary>
        /// Laid out like the Win32 RECT that GetWindowRect fills.
        /// </summary>
        private struct RECT { public int Left, Top, Right, Bottom; }
        
    }
}
