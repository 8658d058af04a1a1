/*
 * A popup for filtering and sorting one schedule column. It wraps the given checkable items in a
 * FilterSortModel together with the current sort state, the owning ProductAssetsWindow and the
 * column. Once loaded, it is owned by the Revit main window and closes itself when it loses
 * activation, handing the foreground back to Revit first. The close button unhooks that path. The
 * two sort buttons act as toggles that switch each other off, and clicking a list row flips its
 * item's check state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Windows;
using System.Windows.Interop;
using ObveRa.Common.ScheduleView;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.Windows.Controls;
using ObveRa.Common.Utils;

namespace ObveRa.Common
{  
    public partial class FilterSortWindow : Window
    {
        /// <summary>
        /// Keeps the deactivation close from running twice; Close_Click also sets it so that a
        /// close already in progress is not repeated.
        /// </summary>
        bool _isClosing;
        public FilterSortModel ViewModel { get; private set; }
        public FilterSortWindow(List<CheckableItem> items, Tuple<bool, bool> sorting, ProductAssetsWindow scheduleWindow, TagColumn column)
        {
            InitializeComponent();

            // MOUSE WHEEL FIX
            AddHandler(MouseWheelEvent,
            new MouseWheelEventHandler((s, e) =>
            {
                if (OuterScroll == null) return;
                // The handler is registered with handledEventsToo, so wheel events already
                // consumed by inner lists still scroll OuterScroll. Each event moves 40 units
                // against the sign of Delta: for example, Delta 120 lowers the offset by 40, which
                // scrolls up.
                OuterScroll.ScrollToVerticalOffset(OuterScroll.VerticalOffset - Math.Sign(e.Delta) * 40);
                e.Handled = true;
            }),
            handledEventsToo: true);

            Theme.ApplyDarkLightMode(Resources.MergedDictionaries[0]);
            ObservableCollection<CheckableItem> checkableItems = new ObservableCollection<CheckableItem>(items);
            ViewModel = new FilterSortModel(checkableItems, Resources.MergedDictionaries.First(), sorting, scheduleWindow, column);
            DataContext = ViewModel;
            Loaded += Window_Loaded;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var main = ComponentManager.ApplicationWindow;
                // Setting Owner through WindowInteropHelper ties this WPF window to Revit's native
                // main window handle; the helper object itself is not kept.
                new WindowInteropHelper(this) { Owner = main };

                Activate();
                Focus();
                // Deactivated is subscribed only after Activate and Focus, so the close path
                // starts only when the shown window later loses activation.
                Deactivated += MyWindow_Deactivated;
            }
            catch
            {
            }
        }

        private void MyWindow_Deactivated(object sender, EventArgs e)
        {
            // if MessageWindow is open, do nothing
            if (MessageWindow.IsAnyOpen)
                return;

            // also guard against another Deactivated
            if (_isClosing)
                return;
            // The flag is set and the handler unsubscribed before queuing, so further
            // deactivations while the close is pending do nothing.
            _isClosing = true;

            // stop listening
            this.Deactivated -= MyWindow_Deactivated;

            // Queued at Background priority so that it runs after the current deactivation has
            // been processed, not inside it.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    IntPtr hMain = ComponentManager.ApplicationWindow;
                    Native.ShowWindow(hMain, Native.SW_SHOW);

                    // SetForegroundWindow can be refused to a thread that does not own foreground
                    // input. Attaching this thread's input to the Revit window's thread lets the
                    // change go through, and the attachment is undone only if it succeeded.
                    uint targetThread = Native.GetWindowThreadProcessId(hMain, out uint _);
                    uint currentThread = Native.GetCurrentThreadId();
                    bool attached = false;
                    if (targetThread != currentThread)
                        attached = Native.AttachThreadInput(currentThread, targetThread, true);

                    Native.BringWindowToTop(hMain);
                    Native.SetForegroundWindow(hMain);

                    if (attached)
                        Native.AttachThreadInput(currentThread, targetThread, false);
                }
                catch { }
                finally
                {
                    // close once, after focus
                    this.Close();
                }
            }), DispatcherPriority.Background);
        }

        private static class Native
        {
            /// <summary>
            /// The ShowWindow command value that shows a window at its current size and position.
            /// </summary>
            public const int SW_SHOW = 5;

            [DllImport("user32.dll")]
            public static extern bool SetForegroundWindow(IntPtr hWnd);

            [DllImport("user32.dll")]
            public static extern bool BringWindowToTop(IntPtr hWnd);

            [DllImport("user32.dll")]
            public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

            [DllImport("user32.dll")]
            public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

            [DllImport("user32.dll")]
            public static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

            [DllImport("kernel32.dll")]
            public static extern uint GetCurrentThreadId();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Button_SortAZ(object sender, RoutedEventArgs e)
        {
            // Clicking an active sort turns it off; clicking an inactive one turns it on and turns
            // the other direction off.
            if (ViewModel.SortAZ)
            {
                ViewModel.SortAZ = false;
                return;
            }
            ViewModel.SortAZ = true;
            ViewModel.SortZA = false;
        }

        /// <summary>
        /// Same toggle as Button_SortAZ with the two directions swapped.
        /// </summary>
        private void Button_SortZA(object sender, RoutedEventArgs e)
        {
            if (ViewModel.SortZA)
            {
                ViewModel.SortZA = false;
                return;
            }
            ViewModel.SortZA = true;
            ViewModel.SortAZ = false;
        }

        private void Close_Click(object sender, EventArgs e)
        {
            // Unhooking Deactivated first keeps the close from also running the deactivation path,
            // which would refocus Revit and try to close again.
            Deactivated -= MyWindow_Deactivated;
            _isClosing = true;

            Close();
        }

        private void ListBoxItem_Click(object sender, MouseButtonEventArgs e)
        {
            // Only rows whose DataContext is a CheckableItem react; marking the event handled
            // stops the ListBox from processing the click further, so the item toggles once.
            if (sender is ListBoxItem lbi && lbi.DataContext is CheckableItem ci)
            {
                ci.IsChecked = !ci.IsChecked;
                e.Handled = true;
            }
        }
    }


}
