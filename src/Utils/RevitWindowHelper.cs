using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Windows;
using WinFormsWindow = System.Windows.Forms.IWin32Window;

namespace ObveRa.Common.Utils
{
    /// <summary>
    /// Helpers that make plugin dialogs feel native: parented to the Revit main
    /// window, pinned above it, and centered over it instead of floating off
    /// screen.
    /// </summary>
    public static class RevitWindowHelper
    {
        /// <summary>
        /// Field order must match the Win32 RECT layout (left, top, right, bottom), because
        /// GetWindowRect fills it by position.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        private static extern IntPtr GetTopWindow(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetWindow(IntPtr hWnd, uint command);

        /// <summary>
        /// Win32 GW_HWNDNEXT: the next window below in z-order.
        /// </summary>
        private const uint GwHwndNext = 2;

        /// <summary>
        /// Owns <paramref name="window"/> to the Revit main window so it is modal
        /// to Revit (stays pinned above it). The startup location is left manual.
        /// </summary>
        public static void AttachOwnerToRevit(Window window)
        {
            if (window == null) return;

            // ApplicationWindow can be zero, for example before Revit's main window exists, so the
            // process main window becomes the owner.
            IntPtr handle = ComponentManager.ApplicationWindow;
            if (handle == IntPtr.Zero)
            {
                handle = Process.GetCurrentProcess().MainWindowHandle;
            }

            // The owner is set through the HWND because the Revit main window is not a WPF Window
            // object.
            new WindowInteropHelper(window).Owner = handle;
            // The caller positions the window, typically with CenterOverRevit once the owner is
            // set.
            window.WindowStartupLocation = WindowStartupLocation.Manual;
        }

        /// <summary>
        /// Returns the topmost visible window in the z-order, skipping
        /// <paramref name="except"/> (the dialog being prepared). Null when no
        /// other visible window is found.
        /// </summary>
        private static Window GetFrontmostWindow(Window except)
        {
            // Walks the top-level windows from the top of the z-order downward.
            for (IntPtr hwnd = GetTopWindow(IntPtr.Zero); hwnd != IntPtr.Zero; hwnd = GetWindow(hwnd, GwHwndNext))
            {
                // This is null for windows WPF did not create in this process, so only this
                // process's WPF windows qualify.
                var source = HwndSource.FromHwnd(hwnd);
                if (source?.RootVisual is not Window candidate) continue;
                if (ReferenceEquals(candidate, except)) continue;
                if (!candidate.IsVisible) continue;
                return candidate;
            }
            return null;
        }

        /// <summary>
        /// Prepares a dialog for showing. Normally owns it to whatever visible
        /// window is topmost. Falls back to the Revit main window when nothing
        /// else is on screen.
        ///
        /// Also arms a one-time Loaded handler that activates the window once
        /// it has loaded.
        /// </summary>
        public static void PrepareDialog(Window window)
        {
            if (window == null) return;

            Window frontmost = GetFrontmostWindow(window);
            if (frontmost != null)
            {
                window.Owner = frontmost;
            }
            else
            {
                AttachOwnerToRevit(window);
            }

            // Removing the handler first keeps repeated calls from stacking a second one.
            window.Loaded -= ActivateOnLoaded;
            window.Loaded += ActivateOnLoaded;
        }

        /// <summary>
        /// Shows a System.Windows.Forms dialog (folder browser, open/save file
        /// dialog, ...) modal to <paramref name="owner"/>. Falls back to a plain,
        /// unowned show when no owner is given.
        /// </summary>
        public static System.Windows.Forms.DialogResult ShowWinFormsDialog(Window owner, System.Windows.Forms.CommonDialog dialog)
        {
            if (dialog == null) throw new ArgumentNullException(nameof(dialog));

            if (owner != null)
            {
                var helper = new WindowInteropHelper(owner);
                // A window that has not been shown has no HWND yet. EnsureHandle creates one so
                // the dialog gets a real owner.
                if (helper.Handle == IntPtr.Zero)
                {
                    helper.EnsureHandle();
                }

                return dialog.ShowDialog(new Win32Window(helper.Handle));
            }

            return dialog.ShowDialog();
        }

        private static void ActivateOnLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Window window) return;
            // The handler detaches itself so later Loaded events do not activate the window again.
            window.Loaded -= ActivateOnLoaded;
            window.Activate();
        }

        /// <summary>
        /// Repositions the window so it is centered over its owner window,
        /// keeping it fully on screen. No-op when the owner can't be resolved.
        /// </summary>
        public static void CenterOverRevit(Window window)
        {
            if (window == null) return;

            IntPtr owner = new WindowInteropHelper(window).Owner;
            if (owner == IntPtr.Zero) return;

            // If the owner's rectangle can't be read, the window stays where it is.
            if (!GetWindowRect(owner, out RECT ownerRect)) return;

            PresentationSource source = PresentationSource.FromVisual(window);
            // GetWindowRect gives device pixels, and this converts them to WPF units. For example,
            // a 1920-pixel-wide owner at 150% scaling becomes 1280 units. Before the window has a
            // presentation source the identity matrix is used, so values stay in pixels.
            System.Windows.Media.Matrix fromDevice = source?.CompositionTarget != null
                ? source.CompositionTarget.TransformFromDevice
                : System.Windows.Media.Matrix.Identity;

            var ownerTopLeft = fromDevice.Transform(new Point(ownerRect.Left, ownerRect.Top));
            var ownerSize = fromDevice.Transform(new Vector(ownerRect.Right - ownerRect.Left, ownerRect.Bottom - ownerRect.Top));

            // ActualWidth and ActualHeight are zero before layout, so the declared size stands in.
            double width = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
            double height = window.ActualHeight > 0 ? window.ActualHeight : window.Height;

            // Example: an owner at 0 with width 1280 and a dialog of width 400 gives left 440.
            window.Left = ownerTopLeft.X + ((ownerSize.X - width) / 2);
            window.Top = ownerTopLeft.Y + ((ownerSize.Y - height) / 2);

            KeepOnScreen(window, width, height);
        }

        /// <summary>
        /// Width and height are the ones the centring used, so a window not yet laid out is
        /// clamped by its declared size.
        /// </summary>
        private static void KeepOnScreen(Window window, double width, double height)
        {
            // WorkArea is the primary monitor's area without the taskbar, in WPF units.
            Rect area = SystemParameters.WorkArea;

            if (window.Left < area.Left) window.Left = area.Left;
            if (window.Top < area.Top) window.Top = area.Top;

            // Left and top are clamped before right and bottom. Math.Max keeps a window larger
            // than the area pinned to the left or top edge instead of pushed off it.
            if (window.Left + width > area.Right)
            {
                window.Left = Math.Max(area.Left, area.Right - width);
            }

            if (window.Top + height > area.Bottom)
            {
                window.Top = Math.Max(area.Top, area.Bottom - height);
            }
        }

        /// <summary>
        /// This adapter lets a WPF-owned HWND be passed to CommonDialog.ShowDialog.
        /// </summary>
        private sealed class Win32Window : WinFormsWindow
        {
            public Win32Window(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }
    }
}
