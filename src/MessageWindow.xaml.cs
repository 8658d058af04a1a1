/*
 * Shows a borderless message dialog, either modal or closed by a timer, that stays transparent
 * until it has been centred on its owner window. The constructor wires three handlers that share
 * the anchor point and flags. A deferred Loaded handler measures the window, centres it on the
 * owner's rectangle and then reveals it. SizeChanged keeps that centre while the content resizes,
 * and LocationChanged detects a user drag, after which recentring stops. Two statics hold shared
 * state: a counter of loaded-but-not-closed windows, and the last error text that is passed to the
 * error report.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using ObveRa.Common.Forms;
using ObveRa.Common.Utils;

namespace ObveRa.Common
{
    public partial class MessageWindow : Window
    {
        /// <summary>
        /// Raised on Loaded and lowered on Closed, so a window that is constructed but never shown
        /// is not counted.
        /// </summary>
        private static int _openCount;

        private bool _initialized;
        /// <summary>
        /// Set once the user drags the window; after that, SizeChanged no longer recentres, so a
        /// resize leaves the window where the user put it.
        /// </summary>
        private bool _userMoved;
        private bool _positioning; // true while PositionFromAnchor moves the window: not a user move
        private bool _madeVisible;

        /// <summary>
        /// Desired centre of the window in device-independent units; PositionFromAnchor places the
        /// top-left corner half the actual size away from it.
        /// </summary>
        private Point _anchor;

        /// <summary>
        /// Static, so it holds the message of the most recent Show call with isError set, which
        /// Click_Error passes to the error report.
        /// </summary>
        private static string exError;

        public static bool IsAnyOpen => _openCount > 0;

        public MessageWindow()
        {
            // Starts fully transparent so the window is not seen at its initial spot before the
            // deferred Loaded work centres it; TryMakeVisible sets it back to 1.
            Opacity = 0;
            WindowStartupLocation = WindowStartupLocation.Manual;

            InitializeComponent();

            Theme.ApplyDarkLightMode(Resources.MergedDictionaries[0]);
            RevitWindowHelper.PrepareDialog(this);

            Loaded += (_, __) => _openCount++;
            Closed += (_, __) => _openCount--;

            // Track manual move
            LocationChanged += (_, __) =>
            {
                // Moves reported before the window has a size give no usable centre, so they are
                // ignored.
                if (!IsLoaded || ActualWidth <= 0 || ActualHeight <= 0)
                    return;

                // Moves made before the first centring, or by PositionFromAnchor itself, must not
                // count as drags; otherwise the window would stop following its own centre.
                if (!_initialized || _positioning)
                    return;

                _userMoved = true;

                _anchor = new Point(
                    Left + ActualWidth / 2,
                    Top + ActualHeight / 2
                );
            };

            // Maintain center when size changes
            SizeChanged += (_, __) =>
            {
                if (!_initialized || _userMoved)
                    return;

                PositionFromAnchor();
            };

            Loaded += (_, __) =>
            {
                // Queued at Loaded priority so it runs after the Loaded handlers return; the
                // forced measure and layout pass make ActualWidth and ActualHeight reflect the
                // message text before positioning.
                Dispatcher.BeginInvoke(() =>
                {
                    InvalidateMeasure();
                    UpdateLayout();

                    if (!_initialized)
                    {
                        // Only the first load reads the owner's centre; a later Loaded event
                        // reuses the stored anchor, which may be a spot the user chose.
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

        /// <summary>
        /// Modal; blocks until closed. With isError set, the text is kept for the error report
        /// and the Report Error button is shown.
        /// </summary>
        public static void Show(string message, bool isError = false)
        {
            MessageWindow dialog = new MessageWindow();

            dialog.DaldavelVersion.Text = ConfigurationManager.VersionEnvironment;
            dialog.labelMessage.Text = message;

            if (isError)
            {
                exError = message;
                dialog.ReportErrorButton.Visibility = Visibility.Visible;
            }

            // Blocks the caller until one of the buttons calls Close.
            dialog.ShowDialog();
        }
        
        public static void Show(string message, int autoCloseSeconds)
        {
            MessageWindow dlg = new MessageWindow();
            dlg.DaldavelVersion.Text = ConfigurationManager.VersionEnvironment;
            dlg.labelMessage.Text = message;

            // Non-modal, so Show returns at once and the timer closes the window later on the
            // dispatcher thread.
            dlg.Show();

            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(autoCloseSeconds)
            };

            timer.Tick += delegate(object sender, EventArgs args)
            {
                timer.Stop();

                // The user may already have closed the window before the interval elapses; the
                // visibility check skips a second Close.
                if (dlg.IsVisible)
                    dlg.Close();
            };

            timer.Start();
        }
        
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        
        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // DragMove raises LocationChanged, which marks the window as user-moved.
                DragMove();
            }
        }
        
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        
        private void TryMakeVisible()
        {
            if (_madeVisible)
                return;

            Opacity = 1;
            _madeVisible = true;
        }

        /// <summary>
        /// fixes opening windows in the center of window bug
        /// </summary>
        private void PositionFromAnchor()
        {
            // Before layout the size is zero, which would put the corner on the anchor itself, so
            // nothing is moved.
            if (ActualWidth <= 0 || ActualHeight <= 0)
                return;

            _positioning = true;
            // For anchor (960, 540) and a 400×200 window this gives Left 760, Top 440.
            Left = _anchor.X - ActualWidth / 2;
            Top = _anchor.Y - ActualHeight / 2;
            _positioning = false;
        }

        /// <summary>
        /// fixes opening windows in the center of window bug
        /// </summary>
        private Point GetRevitCenterDip()
        {
            // With no owner handle, or when its rectangle cannot be read, the centre of the
            // primary work area is used instead.
            var owner = new WindowInteropHelper(this).Owner;

            if (owner == IntPtr.Zero ||
                !GetWindowRect(owner, out RECT r))
            {
                return new Point(
                    SystemParameters.WorkArea.Left + SystemParameters.WorkArea.Width / 2,
                    SystemParameters.WorkArea.Top + SystemParameters.WorkArea.Height / 2
                );
            }

            // GetWindowRect returns device pixels, and TransformFromDevice converts them to
            // device-independent units. For example, at 150% scaling a 0,0–1920,1080 rectangle
            // becomes 0,0–1280,720, with centre (640, 360). Without a composition target the
            // pixels are used unchanged.
            var source = PresentationSource.FromVisual(this);
            Matrix m = source?.CompositionTarget != null
                ? source.CompositionTarget.TransformFromDevice
                : Matrix.Identity;

            Point tl = m.Transform(new Point(r.Left, r.Top));
            Point br = m.Transform(new Point(r.Right, r.Bottom));

            return new Point((tl.X + br.X) / 2, (tl.Y + br.Y) / 2);
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        /// <summary>
        /// Field order matches the Win32 RECT layout that GetWindowRect fills.
        /// </summary>
        private struct RECT
        {
            public int Left, Top, Right, Bottom;
        }
        
        private void Click_Error(object sender, RoutedEventArgs e)
        {
            // The message dialog closes before the modal report window opens, so only the report
            // stays on screen.
            Close();

            ErrorReportWindow errorWindow = new ErrorReportWindow(exError);
            errorWindow.ShowDialog();
        }
    }
}
