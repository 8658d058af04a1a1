/*
 * Shows a popup for one schedule column's filter and sort choices. It wraps the given checkable
 * items in an ObservableCollection and builds ScheduleFilterSortModel from them, together with the
 * sort pair, schedule window and column. Once loaded, it is owned by Revit's main window. When it
 * loses activation and no message window is open, it brings Revit forward and closes itself. Wheel
 * input anywhere scrolls OuterScroll, and the two sort buttons keep SortAZ and SortZA from both
 * being on.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using ObveRa.Common.Utils;
using ObveRa.Common.ScheduleView;

namespace ObveRa.Common;


/// <summary>
/// Interaction logic for ScheduleFilterSortWindow.xaml
/// </summary>
public partial class ScheduleFilterSortWindow : Window
{
    public ScheduleFilterSortModel ViewModel { get; private set; }

    public ScheduleFilterSortWindow(List<CheckableItem> items, Tuple<bool, bool> sorting,
        ScheduleWindow scheduleWindow, TagColumn column)
    {
        InitializeComponent();

        // attach once in your Window ctor or in XAML if you like
        this.AddHandler(MouseWheelEvent,
            new MouseWheelEventHandler((s, e) =>
            {
                if (OuterScroll == null) return;
                // Math.Sign turns every wheel event into a fixed 40-DIP step; a positive delta
                // (wheel up) lowers the offset. The handler is registered with handledEventsToo
                // set to true, so it runs even after inner controls handle the event.
                OuterScroll.ScrollToVerticalOffset(OuterScroll.VerticalOffset - Math.Sign(e.Delta) * 40);
                e.Handled = true;
            }), true);


  
        Theme.ApplyDarkLightMode(Resources.MergedDictionaries[0]);

        // The model works on this ObservableCollection built from the list, not on the list object
        // itself.
        var checkableCollection = new ObservableCollection<CheckableItem>(items);

        ViewModel = new ScheduleFilterSortModel(checkableCollection, Resources.MergedDictionaries[0], sorting, scheduleWindow, column);

        DataContext = ViewModel;

        this.Loaded += Window_Loaded;

    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Any failure here is swallowed, leaving the window unowned and without
            // close-on-deactivate.
            var hWndRevit = Autodesk.Windows.ComponentManager.ApplicationWindow;

            // Set Revit as owner (keeps us above Revit, independent of topmost)
            new WindowInteropHelper(this).Owner = hWndRevit;

            this.Activate();
            this.Focus();

            // Hooked only after the window has activated itself, so the focus change during
            // opening cannot trigger a close.
            this.Deactivated += MyWindow_Deactivated;
        }
        catch { }
    }

    // allow Close only when confirmed
    private bool _isClosing;

    /// <summary>
    /// Losing activation closes the popup unless a message window is open. The _isClosing flag and
    /// the unhook make sure it runs only once.
    /// </summary>
    private void MyWindow_Deactivated(object sender, EventArgs e)
    {
        if (MessageWindow.IsAnyOpen)   // <- don’t close while a confirm is open
            return;

        if (_isClosing) return;
        _isClosing = true;

        this.Deactivated -= MyWindow_Deactivated; // prevent re-entrancy during close

        // Let current deactivate cycle complete, then close + restore Revit.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                var hRevit = Autodesk.Windows.ComponentManager.ApplicationWindow;

                Native.ShowWindow(hRevit, 5); // SW_SHOW

                // AttachThreadInput joins this thread's input state to Revit's window thread so
                // the foreground request is accepted; it is detached right after.
                var fgThread = Native.GetWindowThreadProcessId(hRevit, out _);
                var thisThread = Native.GetCurrentThreadId();
                var attached = false;

                // Attaching only when the threads differ, because a thread cannot be attached to
                // itself.
                if (fgThread != thisThread)
                    attached = Native.AttachThreadInput(thisThread, fgThread, true);

                Native.BringWindowToTop(hRevit);
                Native.SetForegroundWindow(hRevit);

                if (attached)
                    Native.AttachThreadInput(thisThread, fgThread, false);
            }
            catch
            {
                // nothing else is safe/possible after the action blocks
            }
            finally
            {
                // In finally so the popup closes even if a native call throws.
                this.Close();
            }
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        this.Close();
    }

    private void Button_SortAZ(object sender, RoutedEventArgs e)
    {
        // Clicking an active sort turns it off; clicking an inactive one turns it on and the other
        // off. Example: with ZA on, AZ gives AZ on and ZA off, and a second AZ click leaves both
        // off.
        if (ViewModel.SortAZ)
            ViewModel.SortAZ = false;
        else
        {
            ViewModel.SortAZ = true;
            ViewModel.SortZA = false;
        }            
    }

    private void Button_SortZA(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SortZA)
            ViewModel.SortZA = false;
        else
        {
            ViewModel.SortZA = true;
            ViewModel.SortAZ = false;
        }                
    }

    private void Close_Click(object sender, EventArgs e)
    {
        // Unhooking first keeps the activation change caused by closing from re-entering the
        // deactivate path.
        this.Deactivated -= MyWindow_Deactivated;  // unhook
        _isClosing = true;                          // allow close
        this.Close();
    }

    /// <summary>
    /// A click anywhere on the row toggles its checkbox, and marking the event handled stops it
    /// from routing further.
    /// </summary>
    private void ListBoxItem_Click(object sender, MouseButtonEventArgs e)
    {
        if ( sender is ListBoxItem item)
        {
            if ( item.DataContext is CheckableItem checkable )
            {
                checkable.IsChecked = !checkable.IsChecked;
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Win32 imports used to restore and foreground Revit's window when the popup closes.
    /// </summary>
    static class Native
    {
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern bool BringWindowToTop(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
        [DllImport("user32.dll")] public static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
        [DllImport("kernel32.dll")] public static extern uint GetCurrentThreadId();
    }

}
