/*
 * Shows a modal warning dialog centred over the Revit main window. It starts fully transparent and
 * appears only after layout has produced real sizes and the window has been centred on its anchor
 * point. It re-centres when its size changes, until the user drags it. The static Show method
 * fills the texts, blocks until the window closes and returns Result: true after the custom action
 * succeeds, false from the close button, and null from the plain button.
 */
using ObveRa;
using ObveRa.Common.Utils;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ObveRa.Common
{
    public partial class WarningMessageWindow : Window
    {
        /// <summary>
        /// When null, the action button simply sets Result to true and closes.
        /// </summary>
        private Action? _customAction;

        // Set once the initial position has been computed
        private bool _initialized;

        // If user drags it, we stop re-centering on size changes (but we still initialize once)
        private bool _userMoved;
        private bool _positioning; // true while PositionFromAnchor moves the window: not a user move

        /// <summary>
        /// Makes sure Opacity is switched to 1 only once.
        /// </summary>
        private bool _madeVisible;

        // Stored as a DIP point (WPF units), not pixels
        private Point _anchor;

        // The final user choice (null if closed without choosing)
        public bool? Result { get; private set; }
        /// <summary>
        /// Opacity 0 keeps the window invisible until it has been positioned. MergedDictionaries[0]
        /// can only be read after InitializeComponent has loaded the XAML resources.
        /// </summary>
        public WarningMessageWindow()
        {
            Opacity = 0;
            WindowStartupLocation = WindowStartupLocation.Manual;
            InitializeComponent();
            Theme.ApplyDarkLightMode(Resources.MergedDictionaries[0]);


            // The owner must be set here, before showing, because GetRevitCenterDip later reads
            // this owner handle.
            AttachOwnerToRevit(this);

            // Example of a user drag that leaves Left 100, Top 50 with a 400x200 size: the anchor
            // becomes (300, 150).
            LocationChanged += (_, __) =>
            {
                if (!IsLoaded || ActualWidth <= 0 || ActualHeight <= 0)
                    return;

                if (!_initialized || _positioning)
                    return;

                _userMoved = true;
                _anchor = new Point(Left + ActualWidth / 2.0, Top + ActualHeight / 2.0);
            };

            // Keep it anchored when size changes (e.g., text/layout changes)
            SizeChanged += (_, __) =>
            {
                // Keeps the centre fixed while the content grows or shrinks, so the window expands
                // evenly on all sides.
                if (!_initialized || _userMoved)
                    return;

                PositionFromAnchor();
            };

            // Compute anchor after layout (otherwise ActualWidth/ActualHeight can be 0)
            Loaded += (_, __) =>
            {
                // Loaded priority defers this work until the layout pass has run, and the forced
                // measure and layout make sure ActualWidth and ActualHeight are non-zero.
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
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            };
        }

        /// <summary>
        /// The object initializer sets the named XAML elements, which exist because the constructor
        /// has already called InitializeComponent.
        /// </summary>
        public static bool? Show(string title, string body, string buttonText, Action? customAction = null)
        {
            var win = new WarningMessageWindow
            {
                mainTitle = { Text = title },
                bodyText = { Text = body },
                ActionButton = { Content = buttonText },
                _customAction = customAction,
                DaldavelVersion = {Text = ConfigurationManager.VersionEnvironment}
            };
            win.ShowDialog();
            return win.Result;
        }
        /// <summary>
        /// Leaves Result unset, so Show returns null for this button.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        /// <summary>
        /// DragMove requires the left button to be held down. The resulting move counts as a user
        /// move and stops re-centering.
        /// </summary>
        private void Border_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                DragMove();
        }
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Result = false;
            Close();
        }
        /// <summary>
        /// Result is set and the window closed only after the action returns, so a thrown action
        /// leaves Result unchanged.
        /// </summary>
        private void Action_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _customAction?.Invoke();
                Result = true;
                Close();
            }
            catch (Exception ex)
            {
                // If the action fails, keep window open
                MessageWindow.Show("Action failed: " + ex.Message, true);
            }
        }
        private void TryMakeVisible()
        {
            if (_madeVisible)
                return;

            Opacity = 1;
            _madeVisible = true;
        }

        /// <summary>
        /// Example: anchor (960, 540) and a 400x200 window give Left 760 and Top 440.
        /// </summary>
        private void PositionFromAnchor()
        {
            if (ActualWidth <= 0 || ActualHeight <= 0)
                return;

            _positioning = true;
            Left = _anchor.X - (ActualWidth / 2.0);
            Top = _anchor.Y - (ActualHeight / 2.0);
            _positioning = false;
        }

        /// <summary>
        /// Falls back to the process's main window when Revit reports no application window handle.
        /// </summary>
        private static void AttachOwnerToRevit(Window window)
        {
            var ownerHandle = Autodesk.Windows.ComponentManager.ApplicationWindow;

            if (ownerHandle == IntPtr.Zero)
                ownerHandle = Process.GetCurrentProcess().MainWindowHandle;

            new WindowInteropHelper(window).Owner = ownerHandle;
        }

        /// <summary>
        /// Without an owner, or when GetWindowRect fails, the work-area centre is used. Otherwise
        /// the pixel corners are converted to DIPs; at 150% scaling a 0,0,1920,1080 rectangle
        /// becomes 1280x720 DIPs, centred at (640, 360).
        /// </summary>
        private Point GetRevitCenterDip()
        {
            IntPtr hwnd = new WindowInteropHelper(this).Owner;

            if (hwnd == IntPtr.Zero || !GetWindowRect(hwnd, out RECT r))
            {
                return new Point(
                    SystemParameters.WorkArea.Left + SystemParameters.WorkArea.Width / 2.0,
                    SystemParameters.WorkArea.Top + SystemParameters.WorkArea.Height / 2.0);
            }

            // Convert physical (device/px) to WPF device-independent units (DIPs)
            var source = PresentationSource.FromVisual(this);
            var m = source?.CompositionTarget != null
                ? source.CompositionTarget.TransformFromDevice
                : System.Windows.Media.Matrix.Identity;

            var tl = m.Transform(new Point(r.Left, r.Top));
            var br = m.Transform(new Point(r.Right, r.Bottom));

            return new Point((tl.X + br.X) / 2.0, (tl.Y + br.Y) / 2.0);
        }

        /// <summary>
        /// Fills the rectangle in physical screen pixels.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        /// <summary>
        /// The field order must match the Win32 RECT layout of left, top, right, bottom.
        /// </summary>
        private struct RECT
        {
            public int Left, Top, Right, Bottom;
        }
    }
}
