/*
 * Lets the user pick one of the projects allowed to link to the model, then links it to the open
 * document. The constructor filters the list, binds a ProjectViewModel and keeps the window
 * transparent until a deferred Loaded handler has centred it on its owner. SizeChanged keeps that
 * centre, and LocationChanged stops recentring once the user drags. Next_Click validates the
 * selection, the document and the model name, may ask to re-assign a project already linked
 * elsewhere, and then calls LinkSelectedProjectAsync. That method updates the project through the
 * API and, on success, stores the ids in the document and the configuration before saving or
 * syncing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using ObveRa.Common;
using ObveRa.Common.Models;
using ObveRa.Common.Services.Revit;
using ObveRa.Common.Utils;
using Autodesk.Revit.DB;
using Autodesk.Windows;
using Application = Autodesk.Revit.ApplicationServices.Application;
using Point = System.Windows.Point;

namespace ObveRa.Common;

/// <summary>
/// Interaction logic for SelectProjectWindow.xaml
/// </summary>
public partial class SelectProjectWindow : Window
{
    public ProjectViewModel ViewModel { get; private set; }

    private bool _initialized;
    private bool _userMoved;
    private bool _positioning; // true while PositionFromAnchor moves the window: not a user move
    private bool _madeVisible;

    private Point _anchor;

    public SelectProjectWindow(List<Project> projectsList, Project selectedProject)
    {
        AppLogger.Instance.AddInformation("Open Project List Window");
        Opacity = 0;

        InitializeComponent();

        // A null list becomes empty, and null entries and projects without link rights are dropped
        // before they reach the view model.
        var linkableProjects = (projectsList ?? new List<Project>())
            .Where(p => p != null && p.CanLinkToRevit)
            .ToList() ?? new List<Project>();
        ViewModel = new ProjectViewModel(linkableProjects, selectedProject);
        DataContext = ViewModel;

        Theme.ApplyDarkLightMode(Resources.MergedDictionaries[0]);
        // Sets the owner handle that GetRevitCenterDip reads later.
        AttachOwnerToRevit(this);

        LocationChanged += (_, __) =>
        {
            if (!IsLoaded || ActualWidth <= 0 || ActualHeight <= 0)
                return;

            // Only moves made after the first centring, and not by PositionFromAnchor, count as
            // user drags.
            if (!_initialized || _positioning)
                return;

            _userMoved = true;

            _anchor = new Point(
                Left + ActualWidth / 2,
                Top + ActualHeight / 2
            );
        };

        SizeChanged += (_, __) =>
        {
            if (!_initialized || _userMoved)
                return;

            PositionFromAnchor();
        };

        Loaded += (_, __) =>
        {
            // Deferred at Loaded priority with a forced layout pass so ActualWidth and
            // ActualHeight are final before centring; the window becomes visible only afterwards.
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

    private async void Next_Click(object sender, RoutedEventArgs e)
    {
        // Checks run in order, and each failure shows a message and stops: no selection, no link
        // rights, a read-only document, an unsaved non-workshared document, then an empty model
        // name.
        if (ViewModel.SelectedProject == null)
        {
            MessageWindow.Show("Please Select a Project First");
            return;
        }

        if (!ViewModel.SelectedProject.CanLinkToRevit)
        {
            MessageWindow.Show("You must be a project Admin or Creator to link this project.");
            return;
        }

        Document doc = Startup.RevitCollectorService.GetDocument();
        if (doc.IsReadOnly)
        {
            MessageWindow.Show("This Document is Read Only please Save it");
            return;
        }

        // A workshared model passes even without a path; a standalone model needs a saved file
        // path.
        if (!doc.IsWorkshared && string.IsNullOrEmpty(doc.PathName))
        {
            MessageWindow.Show("Please save the model before trying to link");
            return;
        }

        if (!TryEnsureRevitModelName(doc))
            return;

        // A non-null revitId means the project is already linked to a model, so the user must
        // confirm before it is unlinked and linked again.
        if (ViewModel.SelectedProject.revitId != null)
        {
            WarningMessageWindow.Show($"This project is already linked with model: {ViewModel.SelectedProject.revitModelName}",
                "Do you want to re-assign it to the current project?", "Re-assign", async () =>
                {
                    // Inside the confirmation callback, the document is fetched again and its name
                    // re-checked before anything changes.
                    if (!TryEnsureRevitModelName(Startup.RevitCollectorService.GetDocument()))
                        return;

                    await Startup.ApiService
                        .UnlinkProject(ViewModel.SelectedProject.projectId);

                    try
                    {
                        await LinkSelectedProjectAsync();
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Instance.AddEx(ex, "Project Selection");
                        // Passing true shows the Report Error button with this message.
                        MessageWindow.Show("Failed to save project selection: " + ex.Message, true);
                    }
                });
        }
        else
        {
            try
            {
                await LinkSelectedProjectAsync();
            }
            catch (Exception ex)
            {
                // Reset to no project and no pro features before the error is logged and shown
                // with the report button.
                ConfigurationManager.SelectedProjectId = null;
                ConfigurationManager.SelectedProjectProFeaturesEnabled = false;
                AppLogger.Instance.AddEx(ex, "Project Selection");
                MessageWindow.Show("Failed to save project selection: " + ex.Message, true);
            }
        }
    }

    private static bool TryEnsureRevitModelName(Document doc)
    {
        // Whitespace-only names count as missing; the user is told, the skip is logged, and false
        // makes each caller stop.
        var modelName = RevitDocumentHelper.GetRevitModelName(doc);
        if (!string.IsNullOrWhiteSpace(modelName))
            return true;

        const string modelNameRequired =
            "The model has no name. Set a Project Name in Revit Project Information, or save the file, then try again.";
        MessageWindow.Show(modelNameRequired);
        AppLogger.Instance.AddInformation("Link project skipped: Revit model name is empty");
        return false;
    }

    /// <summary>
    /// The function is in charge of linking daldavel project to the currently opened model
    /// </summary>
    private async Task LinkSelectedProjectAsync()
    {
        string selectedProjectId = ViewModel.SelectedProject.projectId;
        var uniqueId = ConfigurationManager.GetModelGeneratedUniqueId();
        var revitModelName = RevitDocumentHelper.GetRevitModelName(Startup.RevitCollectorService.GetDocument());
        if (!TryEnsureRevitModelName(Startup.RevitCollectorService.GetDocument()))
            return;

        AppLogger.Instance.AddInformation(
            $"Linking project {selectedProjectId} with revitId {uniqueId} and model name '{revitModelName}'");

        // Without a generated model id, nothing is sent or saved and the window stays open.
        if (uniqueId != null)
        {
            // If the API update fails, return before touching document storage or configuration.
            if (!await Startup.ApiService.UpdateProject(selectedProjectId, uniqueId, revitModelName))
                return;

            // Both ids go into the document's extensible storage, then the in-memory configuration
            // is updated to match.
            Startup.ProjectExtensibleStorage.SaveVariableToDocument("SelectedProjectId",
                selectedProjectId);
            Startup.ProjectExtensibleStorage.SaveVariableToDocument("ModelId", uniqueId);
            ConfigurationManager.SelectedProjectId = selectedProjectId;
            // Pro features are on only when the project's feature list exists and contains the
            // keynotes entry.
            ConfigurationManager.SelectedProjectProFeaturesEnabled =
                ViewModel.SelectedProject.proFeatures != null &&
                ViewModel.SelectedProject.proFeatures.Contains("AECO_Revit_Keynotes");

            // The result only chooses which message to show; the link is already stored either way
            // and the window closes in both cases.
            if (RevitDocumentHelper.SaveOrSyncWithCentral())
            {
                MessageWindow.Show("Project Successfully Linked");
                AppLogger.Instance.AddInformation("Project Successfully Linked");
            }
            else
            {
                MessageWindow.Show("Project Successfully Linked, please Sync your model");
                AppLogger.Instance.AddInformation("Project Not Linked Succesfully");
            }


            Close();
        }
    }

    private void TryMakeVisible()
    {
        if (_madeVisible)
            return;

        Opacity = 1;
        _madeVisible = true;
    }

    private void PositionFromAnchor()
    {
        if (ActualWidth <= 0 || ActualHeight <= 0)
            return;

        _positioning = true;
        // Example: anchor (960, 540) and a 420×600 window give Left 750, Top 240.
        Left = _anchor.X - ActualWidth / 2;
        Top = _anchor.Y - ActualHeight / 2;
        _positioning = false;
    }

    private static void AttachOwnerToRevit(Window window)
    {
        // Revit's main window handle, or the process main window when that handle is zero.
        IntPtr hwnd = ComponentManager.ApplicationWindow;
        if (hwnd == IntPtr.Zero)
            hwnd = Process.GetCurrentProcess().MainWindowHandle;

        new WindowInteropHelper(window).Owner = hwnd;
        window.WindowStartupLocation = WindowStartupLocation.Manual;
    }

    private Point GetRevitCenterDip()
    {
        var owner = new WindowInteropHelper(this).Owner;

        if (owner == IntPtr.Zero)
            return new Point(
                SystemParameters.WorkArea.Left + SystemParameters.WorkArea.Width / 2,
                SystemParameters.WorkArea.Top + SystemParameters.WorkArea.Height / 2);

        // With no owner, or when its rectangle cannot be read, the centre of the primary work area
        // is used instead.
        if (!GetWindowRect(owner, out RECT r))
            return new Point(
                SystemParameters.WorkArea.Left + SystemParameters.WorkArea.Width / 2,
                SystemParameters.WorkArea.Top + SystemParameters.WorkArea.Height / 2);

        // Convert the device-pixel rectangle to device-independent units. For example, 150%
        // scaling turns 0,0–2880,1620 into 0,0–1920,1080, with centre (960, 540). Without a
        // composition target the pixels are used unchanged.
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
    /// Matches the Win32 RECT field order that GetWindowRect writes.
    /// </summary>
    private struct RECT { public int Left, Top, Right, Bottom; }
}
