using ObveRa.Common.Utils;
using static ObveRa.Common.Utils.VisualTreeSearch;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;

namespace ObveRa.Common
{
    public partial class SelectTagWindow : Window
    {
        public SelectTagViewModel ViewModel { get; private set; }
        private bool IsClosing = false;

        public SelectTagWindow(ObservableCollection<CheckableTagItem> listProperties)
        {
            InitializeComponent();
            Theme.ApplyDarkLightMode(this.Resources.MergedDictionaries[0]);
            ViewModel = new SelectTagViewModel(listProperties, this.Resources.MergedDictionaries[0]);
            ViewModel.Items = listProperties;
            this.DataContext = ViewModel;
            // The wheel is taken on its way down, before the ListBox or the scroll viewer itself
            // scroll, so each step scrolls once.
            AddHandler(
                UIElement.PreviewMouseWheelEvent,
                new MouseWheelEventHandler(Window_MouseWheel),
                true);
            Loaded += Window_Loaded;
        }

        /// <summary>
        /// Routes mouse wheel events anywhere in the window to the main scroll viewer, in place of the child controls' own scrolling.
        /// </summary>
        private void Window_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (MainScrollViewer == null) return;

            // Positive delta = wheel up → scroll content up; each event moves 40px.
            MainScrollViewer.ScrollToVerticalOffset(MainScrollViewer.VerticalOffset - Math.Sign(e.Delta) * 40);

            e.Handled = true;
        }

        /// <summary>
        /// Configures the window’s ownership and automatically brings it to the foreground when all window content has loaded.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Failures are swallowed so the window still opens when the host application window
            // handle cannot be read.
            try
            {
                IntPtr hWnd = Autodesk.Windows.ComponentManager.ApplicationWindow;
                var helper = new WindowInteropHelper(this);
                // Setting the host window as the native owner keeps this window above the host
                // window and stops it going behind it.
                helper.Owner = hWnd;
                Activate();
                Focus();
                // The handler is attached only after Activate, so the activation itself cannot
                // trigger the close.
                Deactivated += MyWindow_Deactivated;
            }
            catch { }
        }

        private void MyWindow_Deactivated(object sender, EventArgs e)
        {
            // An open message window takes focus away; the picker stays open in that case instead
            // of closing.
            if (MessageWindow.IsAnyOpen)
                return;

            // Detached first and IsClosing set so a second deactivation during the dispatched
            // close cannot schedule Close twice.
            Deactivated -= MyWindow_Deactivated;
            IsClosing = true;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    nint pWnd = Autodesk.Windows.ComponentManager.ApplicationWindow;

                    // Restore the main window first so BringWindowToTop/SetForegroundWindow work.
                    Native.ShowWindow(pWnd, /*SW_SHOW*/ 5);

                    uint target = Native.GetWindowThreadProcessId(pWnd, out _);
                    uint current = Native.GetCurrentThreadId();
                    bool attached = false;

                    // Windows only lets another thread steal focus after attaching our input to it.
                    if (target != current)
                        attached = Native.AttachThreadInput(current, target, true);

                    Native.BringWindowToTop(pWnd);
                    Native.SetForegroundWindow(pWnd);

                    // The input attachment is reversed only when it succeeded, so the two threads
                    // do not stay joined after focus moves.
                    if (attached)
                        Native.AttachThreadInput(current, target, false);
                }
                catch { }
                finally
                {
                    // Close runs in finally, so the picker always closes even if the focus calls
                    // throw.
                    Close();
                }
            }),
            System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Event handler for window close button click or programmatic button click.
        /// Closes the current window.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Closes the current window in response to a UI event (e.g., button click).
        /// </summary>
        private void Close_Click(object sender, EventArgs e)
        {
            // Detaching before Close keeps the deactivation that closing causes from running the
            // focus-restore path a second time.
            Deactivated -= MyWindow_Deactivated;
            IsClosing = true;
            Close();
        }

        /// <summary>
        /// Prevents rows that don't meet the selection criteria (e.g. already used by any tag, or of an unchoosable type) from receiving selection focus, while still letting the user click the row's CheckBox to untick it.
        /// </summary>
        private void ListBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject origin)
                return;

            // Clicks that start on a button or checkbox pass through, so a row that cannot be
            // selected can still be unticked with its CheckBox.
            if (FindAncestor<ButtonBase>(origin) != null)
                return;

            var container = System.Windows.Controls.ItemsControl.ContainerFromElement(
                (ListBox)sender, origin) as ListBoxItem;

            if (!(container?.DataContext is CheckableTagItem item))
                return;

            // Marking the event handled stops the ListBox from selecting the row, so a row with
            // IsSelectable false is never selected by a click.
            if (!item.IsSelectable)
                e.Handled = true;
        }

        /// <summary>
        /// Fires on every selection change to sync the row CheckBox
        /// with the ListBox selection — both ticking and unticking.
        /// </summary>
        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not ListBox listBox)
                return;

            foreach (object item in e.AddedItems)
            {
                // Rows that are virtualized have no container, so their CheckBox is left unchanged
                // here and only the bound IsChecked value applies.
                if (listBox.ItemContainerGenerator.ContainerFromItem(item) is ListBoxItem lbi)
                {
                    var checkBox = FindChild<CheckBox>(lbi);
                    if (checkBox != null)
                        checkBox.IsChecked = true;
                }
            }

            foreach (object item in e.RemovedItems)
            {
                if (listBox.ItemContainerGenerator.ContainerFromItem(item) is ListBoxItem lbi)
                {
                    var checkBox = FindChild<CheckBox>(lbi);
                    if (checkBox != null)
                        checkBox.IsChecked = false;
                }
            }
        }
        private static class Native
        {
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            public static extern bool SetForegroundWindow(IntPtr hWnd);

            [System.Runtime.InteropServices.DllImport("user32.dll")]
            public static extern bool BringWindowToTop(IntPtr hWnd);

            [System.Runtime.InteropServices.DllImport("user32.dll")]
            public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

            [System.Runtime.InteropServices.DllImport("user32.dll")]
            public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

            [System.Runtime.InteropServices.DllImport("user32.dll")]
            public static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

            [System.Runtime.InteropServices.DllImport("kernel32.dll")]
            public static extern uint GetCurrentThreadId();
        }
    }
}
