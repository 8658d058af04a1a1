using System;
using System.Net.Mail;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObveRa.Common.Utils;
using ObveRa.Common.Forms.Controllers;
using Newtonsoft.Json;

namespace ObveRa.Common.Forms
{

    /// <summary>
    /// Error report dialog. One instance per error; multiple may stack concurrently.
    /// </summary>
    public partial class ErrorReportWindow : Window
    {
        private string exError = String.Empty;

        // Number of open error-report windows.
        private static int _openCount;
        /// <summary>
        /// Counted from Loaded to Closed, so a window that has been constructed but not yet loaded
        /// does not make this true.
        /// </summary>
        public static bool IsAnyOpen => _openCount > 0;

        private bool _sending; // disables the action button while a report send is in flight
        private bool _initialized; // true once the initial position has been computed (gates drag/resize detection)
        private bool _userMoved; // true once the user has dragged the window; stops re-anchoring on size changes
        private bool _positioning; // true while PositionFromAnchor moves the window: not a user move
        private bool _madeVisible; // true once the window has been revealed at its final position

        // Initial placement: the window is centered on the Revit main window. Revit's screen rect is
        // read with GetWindowRect (physical px) and mapped to DIPs with the monitor's transform.
        // Computed after the first layout pass (dispatched from Loaded).
        //  - _initialized guards dragging: the first LocationChanged (auto-centered placement) does not
        //    count as a user move.
        private Point _anchor; // DIP center point the window is positioned around (re-applied across layout passes)

        // Win32 RECT / user32, to read Revit's real screen rect in physical pixels.
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
        /// <summary>
        /// Sequential layout keeps the fields in Win32 RECT order (Left, Top, Right, Bottom), which
        /// GetWindowRect fills by position.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }
        /// <summary>
        /// A null error text is stored as empty, and the default title then becomes "Add-in error".
        /// </summary>
        public ErrorReportWindow(string excepcionError)
        {
            InitializeComponent();
            DataContext = this; // enable button bindings in XAML
            // The XAML declares one empty merged dictionary so that index 0 always exists here;
            // removing it from the XAML makes this line throw.
            Theme.ApplyDarkLightMode(Resources.MergedDictionaries[0]);
            exError = excepcionError ?? String.Empty;
            email_textBox.Text = ConfigurationManager.UserEmail ?? String.Empty;
            // Default error title: the error itself, trimmed to a single ClickUp-title-friendly line.
            error_textBox.Text = BuildTaskTitle(exError);
            // Positioning is done after layout (below), centered on the Revit main-window center.
            RevitWindowHelper.PrepareDialog(this);
            Loaded += (_, __) => _openCount++;
            Closed += (_, __) => _openCount--;
            // Revealed only once the initial position is computed, so it never appears in a wrong spot.
            LocationChanged += (_, __) =>
            {
                if (!IsLoaded || ActualWidth <= 0 || ActualHeight <= 0) return; // ignore pre-measure / zero sizes
                if (!_initialized || _positioning) return; // programmatic initial placement done only after layout settles
                _userMoved = true;
                // Keeps the anchor on the dragged center, so any later PositionFromAnchor leaves
                // the window where the user put it.
                _anchor = new Point(Left + ActualWidth / 2.0, Top + ActualHeight / 2.0);
            };
            // The real size may land after the first layout, so re-anchor (while not yet moved by the
            // user) when the size changes.
            SizeChanged += (_, __) =>
            {
                if (!_initialized || _userMoved) return;
                PositionFromAnchor();
            };
            // Position after the first layout pass so ActualWidth/ActualHeight and Revit's parent rect
            // are final, then reveal the window.
            Loaded += (_, __) =>
            {
                _ = Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Forces a synchronous measure and arrange so ActualWidth/ActualHeight are
                    // current before positioning.
                    InvalidateMeasure();
                    UpdateLayout();
                    // On a repeat Loaded, the existing anchor (which a drag may have set) is kept
                    // instead of recomputing the Revit center.
                    if (!_initialized)
                    {
                        _anchor = GetRevitCenterDip();
                        // Setting Left/Top raises LocationChanged; this runs before _initialized
                        // is set, so this placement is not taken as a user drag.
                        PositionFromAnchor();
                        _initialized = true; // only now LocationChanged counts as a user move
                    }
                    else PositionFromAnchor();
                    TryMakeVisible();
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            };
        }

        /// <summary>
        /// DragMove is called only while the left button is down, because WPF throws if it is
        /// called otherwise.
        /// </summary>
        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Allow dragging the window by clicking on the header (like a modal custom window)
            if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void Comments_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Hide the placeholder once there is text; show it again only when the box is fully empty.
            commentsPlaceholder.Visibility = string.IsNullOrEmpty(comments_textBox.Text)
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
        }



        /// <summary>
        /// Validation runs before SetSending, so an invalid form never shows the overlay. If the
        /// send throws, the finally block still runs and the exception leaves this handler.
        /// </summary>
        private async void Report_Click(object sender, RoutedEventArgs e)
        {
            if (_sending) return; // guard against double send
            string email = email_textBox.Text;
            if (!IsValidEmail(email)) { MessageWindow.Show("Please provide a valid email", false); return; }
            if (string.IsNullOrWhiteSpace(error_textBox.Text)) { MessageWindow.Show("Please provide an error title", false); return; }


            // Title comes from the main error title box.
            string taskTitle = BuildTaskTitle(error_textBox.Text);

            SetSending(true);
            try
            {
                string description = BuildTaskDescription();
                bool ok = await ClickUpFormSender.CreateClickUpTask(email, taskTitle, description, exError);
                // After Close, IsVisible is false, so the finally block leaves the controls
                // disabled on a window that is already closed.
                if (ok) { Close(); }
                else
                {
                    // Send failed: stay open and let the user retry.
                    MessageWindow.Show("Could not send the error report. Please try again.", false);
                }
            }
            finally
            {
                // Re-enable only if the window is still open (not closed on success).
                if (IsVisible) SetSending(false);
            }

        }



        private void CancelProcess_Click(object sender, RoutedEventArgs e)
        {
            if (_sending) return; // cannot cancel while a request is in flight
            Close();
        }


        /// <summary>
        /// The overlay covers only the form row, so the header stays draggable while a send is in
        /// flight.
        /// </summary>
        private void SetSending(bool sending)
        {
            _sending = sending;
            // Single overlay shown while the report is being sent.
            LoadingOverlay.Visibility = sending
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
            ActionButton.IsEnabled = !sending;
            CancelButton.IsEnabled = !sending;
            email_textBox.IsEnabled = !sending;
            error_textBox.IsEnabled = !sending;
            comments_textBox.IsEnabled = !sending;
        }
        public static bool IsValidEmail(string email)
        {
            if (String.IsNullOrWhiteSpace(email)) return false;
            try
            {
                // The parsed value is not used; only whether construction throws matters.
                var addr = new MailAddress(email);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds a single-line ClickUp title from the given error text, truncated to a
        /// ClickUp-friendly length.
        /// </summary>
        private static string BuildTaskTitle(string error)
        {
            string title = ToSingleLine(error);
            const int max = 80; // ClickUp-friendly single-line title length
            // Whitespace-only or newline-only input trims to empty, e.g. "\r\n" becomes "  " and
            // then "", which falls back to the default title.
            if (title.Length == 0) return "Add-in error";
            // Example: a 100-char title becomes its first 77 chars plus "...", for exactly 80.
            return title.Length <= max ? title : title.Substring(0, max - 3) + "...";
        }

        /// <summary>Trims and collapses newlines so the value fits a single-line field (title/summary).</summary>
        private static string ToSingleLine(string text)
        {
            // Each CR and each LF becomes one space, so "a\r\nb" yields "a  b"; only the ends are
            // trimmed.
            return (text ?? string.Empty)
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Trim();
        }

        /// <summary>Builds the task description sent to ClickUp (context + user comments).</summary>
        private string BuildTaskDescription()
        {
            // Layout: two context lines, then a blank line and the trimmed comments only when
            // there are any.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Revit version: {Startup.RevitVersion}");
            sb.AppendLine($"Add-in version: {ConfigurationManager.VersionEnvironment}");
            string comments = (comments_textBox.Text ?? string.Empty).Trim();
            if (!string.IsNullOrEmpty(comments))
            {
                sb.AppendLine();
                sb.AppendLine(comments);
            }
            return sb.ToString();
        }

        /// <summary>Reveals the window once; idempotent.</summary>
        private void TryMakeVisible()
        {
            if (_madeVisible) return;
            Opacity = 1; // single reveal
            _madeVisible = true;
        }

        /// <summary>
        /// Positions the window so it is centered on <see cref="_anchor"/> (DIP center point).
        /// Re-applied on size changes until the user drags it. The first call is made after layout
        /// settles and before the window is revealed (<see cref="TryMakeVisible"/>).
        /// </summary>
        private void PositionFromAnchor()
        {
            if (ActualWidth <= 0 || ActualHeight <= 0) return; // not measured yet; wait for next pass
            _positioning = true;
            Left = _anchor.X - ActualWidth / 2.0;
            Top = _anchor.Y - ActualHeight / 2.0;
            _positioning = false;
        }

        /// <summary>
        /// The Revit main-window rect center as a DIP point.
        /// The owner's rect is read in physical device pixels (GetWindowRect) and mapped through the
        /// device->DIP transform. Falls back to the work-area center when there is no owner.
        /// </summary>
        private Point GetRevitCenterDip()
        {
            // Owner handle; zero when no native owner is set. Both that case and a failed
            // GetWindowRect fall back to the work-area center.
            IntPtr rh = new System.Windows.Interop.WindowInteropHelper(this).Owner;
            if (rh == IntPtr.Zero || !GetWindowRect(rh, out RECT rr))
                return new Point(SystemParameters.WorkArea.Left + SystemParameters.WorkArea.Width / 2.0,
                                 SystemParameters.WorkArea.Top + SystemParameters.WorkArea.Height / 2.0);
            // Physical rect -> DIP via TransformFromDevice of this window's PresentationSource.
            PresentationSource pc = PresentationSource.FromVisual(this);
            // Without a PresentationSource, the identity matrix leaves physical pixels unscaled.
            System.Windows.Media.Matrix m = pc?.CompositionTarget != null
                ? pc.CompositionTarget.TransformFromDevice : System.Windows.Media.Matrix.Identity;
            Point topLeft = m.Transform(new Point(rr.Left, rr.Top));
            Point bottomRight = m.Transform(new Point(rr.Right, rr.Bottom));
            // Example at 150% scaling: a physical rect from 0 to 3000 px maps to 0–2000 DIP, so
            // the center X is 1000.
            return new Point((topLeft.X + bottomRight.X) / 2.0, (topLeft.Y + bottomRight.Y) / 2.0);
        }



    }
}
