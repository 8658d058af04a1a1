/*
 * Hosts a navigation frame in a window owned by Revit's main window, or the process main window as
 * a fallback. After the first navigation it centres itself on that owner, then makes itself
 * visible. The shared _anchor holds a centre point in DIPs. Later navigations and size changes
 * re-centre the window on it so it grows around the same point. After a user drag, the anchor
 * follows the window centre and size changes stop re-centring. The _positioning flag keeps the
 * window's own moves from counting as user moves.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Windows;
using ObveRa.Common.Models;

namespace ObveRa.Common
{
    public partial class ScheduleFrameWindow : Window
    {
        /// <summary>
        /// Set after the first positioning; until then, moves and size changes are ignored.
        /// </summary>
        bool _initialized;
        bool _userMoved;
        bool _positioning; // true while PositionFromAnchor moves the window: not a user move
        /// <summary>
        /// Keeps the Opacity change to a single time.
        /// </summary>
        bool _madeVisible;
        Point _anchor;            // stores content center (DIPs)

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        public ScheduleFrameWindow()
        {
            InitializeComponent();
            Utils.Theme.ApplyDarkLightMode(Resources.MergedDictionaries[0]);
            AttachOwnerToRevit(this);

            // Detect user moves and recompute the content center
            this.LocationChanged += (_, __) =>
            {
                // Moves before layout has measured the window cannot yield a meaningful centre.
                if (!IsLoaded || ActualWidth <= 0 || ActualHeight <= 0) return;
                if (!_initialized || _positioning) return; // ignore moves caused by initial sizing or re-centring
                // From now on the anchor tracks where the user placed the window, and size changes
                // no longer re-centre it.
                _userMoved = true;
                _anchor = new Point(Left + ActualWidth / 2.0, Top + ActualHeight / 2.0);
            };

            // Only re-anchor on size changes when NOT user-moved.
            this.SizeChanged += (_, __) =>
            {
                // After a user move, a resize keeps the window's top-left instead of growing
                // around the centre.
                if (!_initialized || _userMoved) return;
                PositionFromAnchor();
            };

            MainFrame.Navigated += (_, __) =>
            {
                // Loaded priority plus InvalidateMeasure and UpdateLayout make ActualWidth and
                // ActualHeight reflect the new page before centring uses them.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    InvalidateMeasure();
                    UpdateLayout();

                    if (!_initialized)
                    {
                        _anchor = GetRevitCenterDip();   // center Revit once
                        PositionFromAnchor();            // center the window on that anchor
                        _initialized = true;
                    }
                    else
                    {
                        PositionFromAnchor();
                    }

                    // Only show the window once we’ve finished the first positioning.
                    TryMakeVisible();

                }), DispatcherPriority.Loaded);
            };


            // The project id stored in the document is handed to the first page; navigating starts
            // the positioning chain above.
            var selectedProjectId = Startup.ProjectExtensibleStorage.RetrieveVariableFromDocument("SelectedProjectId");
            MainFrame.Navigate(CreateFirstPage(selectedProjectId));

        }

        /// <summary>The page the frame opens on; the products frame opens on the schedule instead.</summary>
        protected virtual System.Windows.Controls.Page CreateFirstPage(string selectedProjectId)
        {
            // Subclasses override this to choose another start page; this default opens the page
            // in family-and-type mode.
            return new RevitAssetsWindow(selectedProjectId, this, RevitElementType.Type);
        }

        // show after reposition
        private void TryMakeVisible()
        {
            if (_madeVisible) return;
            this.Opacity = 1;
            _madeVisible = true;
        }

        void PositionFromAnchor()
        {
            // Skipped until the window has a measured size, since a zero size would place the
            // corner, not the centre, on the anchor.
            if (ActualWidth <= 0 || ActualHeight <= 0) return;
            _positioning = true;
            // Example: anchor (960, 540) with size 800 by 600 gives Left 560 and Top 240.
            Left = _anchor.X - ActualWidth / 2.0;
            Top = _anchor.Y - ActualHeight / 2.0;
            _positioning = false;
        }

        static void AttachOwnerToRevit(Window window)
        {
            var owner = ComponentManager.ApplicationWindow;
            // Falls back to the process main window when Revit's handle is zero.
            if (owner == IntPtr.Zero)
                owner = Process.GetCurrentProcess().MainWindowHandle;

            new WindowInteropHelper(window).Owner = owner;
            // Manual placement stops WPF from positioning the window at startup, leaving
            // PositionFromAnchor in charge.
            window.WindowStartupLocation = WindowStartupLocation.Manual; // we'll position it ourselves
        }

        Point GetRevitCenterDip()
        {
            var owner = new WindowInteropHelper(this).Owner;
            // With no owner, or if GetWindowRect fails, the centre of the primary work area is
            // used instead.
            if (owner == IntPtr.Zero)
                return new Point(SystemParameters.WorkArea.Left + SystemParameters.WorkArea.Width / 2.0,
                                 SystemParameters.WorkArea.Top + SystemParameters.WorkArea.Height / 2.0);

            if (!GetWindowRect(owner, out var rect))
                return new Point(SystemParameters.WorkArea.Left + SystemParameters.WorkArea.Width / 2.0,
                                 SystemParameters.WorkArea.Top + SystemParameters.WorkArea.Height / 2.0);

            var source = PresentationSource.FromVisual(this);
            // GetWindowRect reports device pixels, while Left and Top are DIPs. Example: at 150%
            // scaling, a rect from 0 to 1920 maps to 0 to 1280, giving a centre of 640.
            Matrix deviceToDip = source?.CompositionTarget != null
                ? source.CompositionTarget.TransformFromDevice
                : Matrix.Identity;

            var topLeft = deviceToDip.Transform(new Point(rect.Left, rect.Top));
            var bottomRight = deviceToDip.Transform(new Point(rect.Right, rect.Bottom));

            return new Point(
                (topLeft.X + bottomRight.X) / 2.0,
                (topLeft.Y + bottomRight.Y) / 2.0
            );
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed)
                this.DragMove();
        }


        /// <summary>
        /// Sequential layout matches the Win32 RECT that GetWindowRect fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }
    }
}
