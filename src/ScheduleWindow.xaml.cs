using ObveRa.Common.Models;
using ObveRa.Common.ScheduleView;
using ObveRa.Common.Service;
using ObveRa.Common.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Diag = System.Diagnostics;
using Drawing = System.Drawing;
using Point = System.Windows.Point;
using WinForms = System.Windows.Forms;
using WinMouse = System.Windows.Input.Mouse;
using WinScreen = System.Windows.Forms.Screen;

namespace ObveRa.Common
{
    public partial class ScheduleWindow : Page
    {
        /// <summary>
        /// Captured from the constructor so material assignment can navigate the host frame; only a
        /// ProductsFrameWindow host supports that navigation.
        /// </summary>
        private Window parentWindow;
        public ScheduleViewModel ViewModel { get; private set; }

        /// <summary>
        /// Constructs a new ScheduleWindow with the specified Revit project ID, parent window, and optional Revit elements.
        /// </summary>
        /// <param name="SelectedProjectId">The unique identifier of the Revit project for which the schedule is to be displayed.</param>
        /// <param name="window">The parent <see cref="Window"/> that owns this schedule window instance.</param>
        /// <param name="revitElements">An optional list of <see cref="RevitElement"/> instances associated with the project schedule; may be <c>null</c>.</param>
        public ScheduleWindow(string SelectedProjectId, Window window, List<RevitElement> revitElements = null)
        {
            AppLogger.Instance.AddInformation("Open Schedule Window");
            // The wait cursor stays up until the view model reports CanCloseWindow as true, which
            // the PropertyChanged handler below turns back to the arrow.
            this.Cursor = Cursors.Wait;
            Mouse.OverrideCursor = Cursors.Wait;
            InitializeComponent();
            parentWindow = window;
            // A page has no Closing event of its own: the guard runs on the host window's while
            // this page is the one shown.
            if (parentWindow != null)
            {
                Loaded += (_, __) => parentWindow.Closing += WindowClosing;
                Unloaded += (_, __) => parentWindow.Closing -= WindowClosing;
            }
            // Theme is applied before the view model is built because the view model receives the
            // same merged dictionary and reads resources from it.
            Theme.ApplyDarkLightMode(this.Resources.MergedDictionaries[0]);
            ViewModel = new ScheduleViewModel(SelectedProjectId, this.Resources.MergedDictionaries.First(), revitElements);
            ViewModel.OpenApplyMaterialsRequested += ViewModel_OpenApplyMaterialsRequested;
            ViewModel.CloseRequested += ViewModel_CloseRequested;
            this.DataContext = ViewModel;

            // The tag columns are inserted or removed from the grid rather than hidden, so a
            // hidden tag column takes no layout space and cannot be reached by keyboard.
            ViewModel.PropertyChanged += (_, e) =>
            {

                // Column visibility
                if (e.PropertyName == nameof(ViewModel.Tag01Visibility))
                    ToggleColumn(Tag01Column, ViewModel.Tag01Visibility == Visibility.Visible, insertIndex: 2);
                // A tag column goes in at index 2, after the tag columns before it that are shown,
                // so the three keep their order whichever is shown first.
                if (e.PropertyName == nameof(ViewModel.Tag02Visibility))
                    ToggleColumn(Tag02Column, ViewModel.Tag02Visibility == Visibility.Visible, insertIndex: dataGrid.Columns.Contains(Tag01Column) ? 3 : 2);
                if (e.PropertyName == nameof(ViewModel.Tag03Visibility))
                    ToggleColumn(Tag03Column, ViewModel.Tag03Visibility == Visibility.Visible, insertIndex: 2 + new[] { Tag01Column, Tag02Column }.Count(dataGrid.Columns.Contains));

                // Only the transition to true is acted on; the cursor is never set back to wait
                // from here when CanCloseWindow turns false again.
                if (e.PropertyName == nameof(ViewModel.CanCloseWindow))
                {
                    if (ViewModel.CanCloseWindow)
                    {
                        this.Cursor = Cursors.Arrow;
                        Mouse.OverrideCursor = null;
                    }
                }
            };
            this.Loaded += ScheduleWindow_Loaded;
        }
        private void ScheduleWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Theme is reapplied at Background priority once the page is loaded, so it lands after
            // the first layout and binding pass rather than before.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Theme.ApplyDarkLightMode(Resources.MergedDictionaries[0]);
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Shows or hides a DataGrid column by inserting it at the given index or removing it from the grid.
        /// </summary>
        private void ToggleColumn(DataGridColumn col,
                         bool visible,
                         int insertIndex)
        {
            // The Contains checks make the toggle idempotent, so repeated visibility notifications
            // never insert a column twice or remove one that is absent.
            if (visible)
            {
                // Insert throws if insertIndex is past the current column count, so the index must
                // stay at or below the number of columns present.
                if (!dataGrid.Columns.Contains(col))
                    dataGrid.Columns.Insert(insertIndex, col);
            }
            else
            {
                if (dataGrid.Columns.Contains(col))
                    dataGrid.Columns.Remove(col);
            }
        }

        /// <summary>
        /// Opens the window that allows the user to select materials to apply or modify.
        /// </summary>
        /// <param name="sender">The source of the event, typically the view model invoking this handler.</param>
        /// <param name="e">The data for the event that contains information about the selected products.</param>
        /// <remarks>
        /// This method displays the ApplyMaterialsWindow for the specified product and associated revit elements.
        /// </remarks>
        private void ViewModel_OpenApplyMaterialsRequested(object sender, OpenApplyMaterialsEventArgs e)
        {
            // With any other host window the request is ignored and no navigation happens.
            if (parentWindow is ProductsFrameWindow window)
            {
                window.MainFrame.Navigate(new ApplyMaterialsWindow(e.Product, e.RevitElement, e.RevitElements));
            }
        }
        /// <summary>
        /// Handles the request to close the window by closing the window that hosts this page.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The event data.</param>
        private void ViewModel_CloseRequested(object sender, EventArgs e)
        {
            Window.GetWindow(this)?.Close();
        }
        /// <summary>
        /// Closes the window that hosts this page.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">Event data associated with the close action.</param>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this)?.Close();
        }

        /// <summary>
        /// Closes the Schedule window only when the ViewModel allows it; otherwise shows a warning that a sync operation is still  in progress.
        /// </summary>
        /// <param name="sender">The closed button</param>
        /// <param name="e">Event data associated with the close action.</param>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // The same guard appears in WindowClosing, Filter_Button and AddTag_Button, so no
            // action proceeds while a mapping run is active.
            if (!ViewModel.CanCloseWindow)
            {
                MessageWindow.Show("Wait until the Mapping function ends", isError: false);
                return;
            }

            // Handlers are detached before closing so the view model holds no references back to
            // this page after it goes away.
            ViewModel.OpenApplyMaterialsRequested -= ViewModel_OpenApplyMaterialsRequested;
            ViewModel.CloseRequested -= ViewModel_CloseRequested;
            Window.GetWindow(this)?.Close();
        }

        /// <summary>
        /// Buffers the native window-closing event: if the ViewModel indicates a pending schedule mapping operation
        /// (<see cref="ScheduleViewModel.CanCloseWindow"/> is false), the close is canceled and a warning message is shown.
        /// </summary>
        /// <param name="sender">The window raising the event.</param>
        /// <param name="e">Details of the close request; set <see cref="CancelEventArgs.Cancel"/> to prevent closing.</param>
        private void WindowClosing(object sender, CancelEventArgs e)
        {
            // Setting Cancel keeps the host window open; a close is refused for as long as
            // CanCloseWindow is false.
            if (!ViewModel.CanCloseWindow)
            {
                e.Cancel = true;
                MessageWindow.Show("Wait until the Mapping function ends", isError: false);
                return;
            }
        }

        /// <summary>
        /// Opens the synchronization interface to allow the user to initiate or manage the synchronization process.
        /// </summary>
        /// <param name="sender">The source of the event, typically the synchronization control that was clicked.</param>
        /// <param name="e">Event data associated with the synchronization action.</param>
        private void Sync_Click(object sender, RoutedEventArgs e)
        {
            SyncWindow syncWindow = new SyncWindow();
            syncWindow.ShowDialog();
            // The sync writes product data to the model and the last-sync time: show them. As at
            // the first load, the window can't close until the products are back.
            ViewModel.CanCloseWindow = false;
            ViewModel.RefreshData();
        }

        /// <summary>
        /// Handles the PreviewMouseDown event on the root Grid. If the mouse-down landed on something
        /// outside the search TextBox, clears keyboard focus, which commits the TextBox's text binding
        /// so the filter updates. Mouse-down over the TextBox (or its button child) is left untouched
        /// so the user can click and place the caret normally.
        /// </summary>
        private void Grid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The check is skipped when the search box does not have focus, so ordinary clicks
            // elsewhere keep their own focus behaviour.
            if (!searchBarSchedules.IsKeyboardFocused)
                return;

            // Mouse.DirectlyOver may be null or a non-visual element; a null value makes
            // IsDescendantOf return false, so focus is cleared.
            DependencyObject hit = Mouse.DirectlyOver as DependencyObject;
            if (!IsDescendantOf(searchBarSchedules, hit))
            {
                Keyboard.ClearFocus();
            }
        }
        /// <summary>
        /// Walks up the visual tree from child; true when parent is the child itself or any visual
        /// ancestor of it.
        /// </summary>
        private bool IsDescendantOf(DependencyObject parent, DependencyObject child)
        {
            while (child != null)
            {
                if (ReferenceEquals(child, parent))
                    return true;
                // VisualTreeHelper.GetParent only accepts Visual or Visual3D, so a content element
                // such as a Run reached from DirectlyOver goes up its logical parent instead.
                child = child is Visual || child is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(child)
                    : LogicalTreeHelper.GetParent(child);
            }
            return false;
        }

        /// <summary>
        /// Clears the associated search bar textbox when the X button is clicked; the UI updates as existing text change.
        /// </summary>
        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            // The button is expected to sit directly in a Grid that is the root of the TextBox
            // template; any other template shape does nothing.
            if (sender is Button btn && VisualTreeHelper.GetParent(btn) is Grid grid && grid.TemplatedParent is TextBox textBox)
            {
                textBox.Clear();
            }
        }

        /// <summary>
        /// Handles the click event for a filter button: gathers the tag elements for that column, resolves
        /// the column's saved sort state, and opens <see cref="ScheduleFilterSortWindow"/> positioned below
        /// the button. The column is identified from the button's name.
        /// </summary>
        private void Filter_Button(object sender, RoutedEventArgs e)
        {
            // Filtering is refused during a mapping run, since the tag elements and sort flags
            // could still change underneath.
            if (!ViewModel.CanCloseWindow)
            {
                MessageWindow.Show("Wait until the Mapping function ends", isError: false);
                return;
            }

            if (sender is not Button button) return;

            // A button name matching no tag yields TagColumn.None, which is still passed on to the
            // view model and the filter window.
            ResolveTagFromButtonName(button.Name, out TagColumn tag);

            List<CheckableItem> items = ViewModel.GetTagElements(tag);
            // The tuple holds the column's saved sort flags, which the filter window receives as
            // its starting state.
            Tuple<bool, bool> sortedItem = ViewModel.SortedItem.GetColumnFlags(tag);

            ScheduleFilterSortWindow window = new ScheduleFilterSortWindow(
            items, sortedItem, this, tag);

            ShowWindowBelowButton(button, window);
        }

        /// <summary>
        /// Maps a filter button's x:Name to the <see cref="TagColumn"/> it controls. A name containing
        /// "Tag01" or "Tag1" maps to Tag01, and likewise for Tag02 and Tag03; matching is case-insensitive.
        /// </summary>
        /// <param name="buttonName">The clicked button's x:Name attribute.</param>
        /// <param name="column">The <see cref="TagColumn"/> the button refers to, or <see cref="TagColumn.None"/> when unrecognized.</param>
        private static void ResolveTagFromButtonName(string buttonName, out TagColumn column)
        {
            // A null name is treated as empty, so it falls through to TagColumn.None instead of
            // throwing.
            string name = buttonName ?? string.Empty;

            // Checks run in order and stop at the first match, so a name such as "Tag1Tag2"
            // resolves to Tag01; "Tag1" would also match "Tag10".
            if (name.IndexOf("Tag01", StringComparison.OrdinalIgnoreCase) >= 0
             || name.IndexOf("Tag1", StringComparison.OrdinalIgnoreCase) >= 0)
                column = TagColumn.Tag01;
            else if (name.IndexOf("Tag02", StringComparison.OrdinalIgnoreCase) >= 0
                  || name.IndexOf("Tag2", StringComparison.OrdinalIgnoreCase) >= 0)
                column = TagColumn.Tag02;
            else if (name.IndexOf("Tag03", StringComparison.OrdinalIgnoreCase) >= 0
                  || name.IndexOf("Tag3", StringComparison.OrdinalIgnoreCase) >= 0)
                column = TagColumn.Tag03;
            else
                column = TagColumn.None;
        }

        /// <summary>
        /// Handles the Add Tag button click event, builds the list of selectable tags, and opens the <see cref="SelectTagWindow"/>.
        /// When the window closes, syncs the selected tags to the header view-model via <see cref="ScheduleViewModel.UpdateSelectedTagHeaders"/>,
        /// which triggers header updating and binding of the DataGrid selected tag columns.
        /// </summary>
        /// <param name="sender">The Add Tag button raising the event.</param>
        /// <param name="e">Event data for the click action.</param>
        private void AddTag_Button(object sender, RoutedEventArgs e)
        {
            if (!ViewModel.CanCloseWindow)
            {
                MessageWindow.Show("Wait until the Mapping function ends", isError: false);
                return;

            }
            if (sender is not Button button) return;

            // Every custom property is listed; those already shown as one of the three tag headers
            // start out checked.
            ObservableCollection<CheckableTagItem> elementsList = new ObservableCollection<CheckableTagItem>();

            foreach (var prop in ViewModel.customProperties) //add columns in list in dropdown they are checked
            {
                CheckableTagItem tagItem = new CheckableTagItem();
                tagItem.Name = prop.Name;
                tagItem.FieldSource = prop.FieldSource;
                tagItem.CompanyLogoUrl = SharedParametersSyncService.ResolveCompanyLogoUrl(prop);

                // Matching uses the tooltip text, so the tooltip properties must hold the full
                // property name, not a shortened header.
                if (prop.Name == ViewModel.TagHeaderObject.Tag01HeaderTooltip
                 || prop.Name == ViewModel.TagHeaderObject.Tag02HeaderTooltip
                 || prop.Name == ViewModel.TagHeaderObject.Tag03HeaderTooltip)
                {
                    tagItem.IsChecked = true;
                }
                else
                {
                    tagItem.IsChecked = false;
                }

                // A property whose DataSource or FieldSource matches none of these strings keeps
                // the default TagType of CheckableTagItem.
                if (prop.DataSource == "Daldavel")
                {
                    if (prop.FieldSource == "ProjectField") { tagItem.TagType = TagTypeEnum.Project; }
                    if (prop.FieldSource == "SpecialCompanyField") { tagItem.TagType = TagTypeEnum.SpecialCompany; }
                    if (prop.FieldSource == "DaldavelDecisionField") { tagItem.TagType = TagTypeEnum.Product; }
                    if (prop.FieldSource == "DaldavelInformationField") { tagItem.TagType = TagTypeEnum.Product; }
                }
                if (prop.DataSource == "Company")
                {
                    if (prop.FieldSource == "CompanyDecisionField") { tagItem.TagType = TagTypeEnum.Company; }
                    if (prop.FieldSource == "CompanyInformationField") { tagItem.TagType = TagTypeEnum.Company; }
                }
                // A "Revit" data source sets TagType to Revit whatever the FieldSource is.
                if (prop.DataSource == "Revit") { tagItem.TagType = TagTypeEnum.Revit; }

                elementsList.Add(tagItem);
            }

            var selectWindow = new SelectTagWindow(elementsList);
            selectWindow.Owner = Window.GetWindow(this);

            // The headers are applied only when the window closes, so every change made in the
            // picker takes effect at once.
            selectWindow.Closed += (_, __) =>
            {
                List<string> checkedNames = selectWindow.ViewModel.CheckedNames.ToList();

                // A slot's existing filter selections are cleared only when that slot now holds a
                // different name; a slot whose position keeps the same name keeps its filters.
                if (checkedNames.Count >= 1 && ViewModel.TagHeaderObject.Tag01HeaderTooltip != checkedNames[0])
                    ViewModel.ClearSelectionsForTag(TagColumn.Tag01);

                // With fewer than two checked names this slot is not cleared here; any emptying of
                // it is left to UpdateSelectedTagHeaders.
                if (checkedNames.Count >= 2 && ViewModel.TagHeaderObject.Tag02HeaderTooltip != checkedNames[1])
                    ViewModel.ClearSelectionsForTag(TagColumn.Tag02);

                if (checkedNames.Count >= 3 && ViewModel.TagHeaderObject.Tag03HeaderTooltip != checkedNames[2])
                    ViewModel.ClearSelectionsForTag(TagColumn.Tag03);

                // Headers must be updated before the widths are computed, since
                // ApplyTagColumnWidthsFromHeaders counts the empty headers.
                ViewModel.UpdateSelectedTagHeaders(checkedNames, true);

                // Align the three tag columns to the new layout:
                ApplyTagColumnWidthsFromHeaders();
            };
            // The window is shown non-modally, so this method returns at once and the Closed
            // handler runs later.
            ShowWindowBelowButton(button, selectWindow);
        }

        /// <summary>
        /// Adjusts the three Tag DataGrid columns based on how many tag headers are still empty:
        ///
        ///   3 empty → 0
        ///   2 empty → 480
        ///   1 empty → 240
        ///   0 empty → 160
        ///
        /// Applied through the dispatcher after the binding update so header text is already resolved.
        /// </summary>
        private void ApplyTagColumnWidthsFromHeaders()
        {
            if (ViewModel == null || ViewModel.TagHeaderObject == null) return;

            // The visible tag columns share a total of 480: two empty gives one column 480, one
            // empty gives two columns 240 each, none empty gives three columns 160 each.
            int empty = 0;
            if (string.IsNullOrWhiteSpace(ViewModel.TagHeaderObject.Tag01Header)) empty++;
            if (string.IsNullOrWhiteSpace(ViewModel.TagHeaderObject.Tag02Header)) empty++;
            if (string.IsNullOrWhiteSpace(ViewModel.TagHeaderObject.Tag03Header)) empty++;

            double tagWidth;
            if (empty == 3)
                tagWidth = 0;
            else if (empty == 2)
                tagWidth = 480;
            else if (empty == 1)
                tagWidth = 240;
            else
                tagWidth = 160;

            // Dispatch so the change lands after the current layout/bindings pass
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // All three columns get the same width; empty ones have presumably been removed by
                // ToggleColumn and so take no space.
                Tag01Column.Width = tagWidth;
                Tag02Column.Width = tagWidth;
                Tag03Column.Width = tagWidth;

                dataGrid.UpdateLayout();
            }), DispatcherPriority.Background);
        }
        /// <summary>
        /// Displays the specified window positioned just below the given button, taking into account the button's location.
        /// </summary>
        /// <param name="button">The button relative to which the window will be positioned.</param>
        /// <param name="windowToShow">The window to display below the button.</param>
        private void ShowWindowBelowButton(Button button, Window windowToShow)
        {
            // This local shadows the field of the same name; the owner is the window holding the
            // button, which may differ from the constructor's window.
            Window parentWindow = Window.GetWindow(button);

            if (parentWindow == null)
            {
                return;
            }

            windowToShow.Owner = parentWindow;
            windowToShow.WindowStartupLocation = WindowStartupLocation.Manual;

            // The point is the button's bottom-left corner in physical screen pixels, so it has to
            // be divided by the DPI scale to reach WPF units.
            Point buttonScreenPos = button
                .PointToScreen(new Point(
                    0,
                    button.ActualHeight));

            DpiScale dpi = VisualTreeHelper.GetDpi(parentWindow);

            double left = buttonScreenPos.X / dpi.DpiScaleX;
            // The popup is raised 20 units so it overlaps the button slightly instead of sitting
            // flush under it; at 150% DPI a Y of 900 px becomes 600 − 20 = 580.
            double top = (buttonScreenPos.Y / dpi.DpiScaleY) - 20;

            // Screen.FromPoint takes physical pixels, so the raw values are passed before scaling
            // and the working area is divided afterwards.
            Drawing.Rectangle screenArea =
                WinScreen.FromPoint(
                    new Drawing.Point(
                        (int)buttonScreenPos.X,
                        (int)buttonScreenPos.Y))
                    .WorkingArea;

            double screenLeft = screenArea.Left / dpi.DpiScaleX;
            double screenTop = screenArea.Top / dpi.DpiScaleY;
            double screenRight = screenArea.Right / dpi.DpiScaleX;
            double screenBottom = screenArea.Bottom / dpi.DpiScaleY;

            // A window sized to its content has NaN Width and an ActualWidth of 0 before it is
            // shown, so a later step falls back to measuring it.
            double width = !double.IsNaN(windowToShow.Width) && windowToShow.Width > 0
                ? windowToShow.Width
                : windowToShow.ActualWidth;

            double height = !double.IsNaN(windowToShow.Height) && windowToShow.Height > 0
                ? windowToShow.Height
                : windowToShow.ActualHeight;

            if (width <= 0 || height <= 0)
            {
                // Measuring with infinite space gives the size the content wants before the window
                // is shown, so clamping to the screen works on first display.
                windowToShow.Measure(
                    new Size(
                        double.PositiveInfinity,
                        double.PositiveInfinity));

                Size desiredSize = windowToShow.DesiredSize;
                width = desiredSize.Width;
                height = desiredSize.Height;
            }

            // The right-edge clamp runs before the left one, so a window wider than the screen
            // ends up aligned to the left edge.
            if (left + width > screenRight)
            {
                left = screenRight - width;
            }

            if (left < screenLeft)
            {
                left = screenLeft;
            }

            // When the popup would run off the bottom it is flipped above the button, using the
            // unshifted button Y; if that goes past the top it is pinned to the top.
            if (top + height > screenBottom)
            {

                top = (buttonScreenPos.Y / dpi.DpiScaleY) - height;

                if (top < screenTop)
                {
                    top = screenTop;
                }
            }

            windowToShow.Left = left;
            windowToShow.Top = top;

            windowToShow.Show();
        }
    }
}
