/*
 * Edits the sync settings and saves them in two stores. The constructor fills one combo box per
 * Sync.* project key with the two direction choices, preselects the stored one, and preloads the
 * keynote path and the document's shared-parameters file path. Once the window has loaded, the MH
 * field list is fetched in the background. Save checks the keynote file when keynotes go to Revit,
 * then writes the app-level source, each direction and the keynote path. Only when the MH list
 * loaded does it run the shared-parameter confirmation, which it must pass before the window
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ObveRa.Common.Service;
using ObveRa.Common.Utils;
using WinForms = System.Windows.Forms;
using static ObveRa.Common.Utils.VisualTreeSearch;

namespace ObveRa.Common
{
    /// <summary>
    /// Sync settings: the app-level "Sync" source, the project's Sync.* directions and keynote
    /// file, and the MH shared parameters the sync writes.
    /// </summary>
    public partial class ConfigSyncWindow : Window
    {
        public ConfigSyncViewModel ViewModel { get; private set; }

        /// <summary>
        /// Maps each project setting key to its combo box. The constructor and Save both walk this
        /// map, so one entry here is enough to add another direction.
        /// </summary>
        private readonly Dictionary<string, ComboBox> directionBoxes;
        /// <summary>
        /// Set only when LoadAsync finishes without throwing, so a failed or still-running load
        /// never reaches SaveMhFieldsAsync.
        /// </summary>
        private bool _mhLoaded;

        public ConfigSyncWindow(string keynoteErrorMessage)
        {
            InitializeComponent();
            Theme.ApplyDarkLightMode(Resources.MergedDictionaries[0]);
            ViewModel = new ConfigSyncViewModel(Resources.MergedDictionaries.First());
            ViewModel.KeynotePathErrorMessage = keynoteErrorMessage;
            DataContext = ViewModel;
            RevitWindowHelper.AttachOwnerToRevit(this);
            Loaded += (_, __) => RevitWindowHelper.CenterOverRevit(this);

            directionBoxes = new Dictionary<string, ComboBox>
            {
                ["Sync.RevitDescription"] = RevitDescriptionDirection,
                ["Sync.RevitCost"] = RevitCostDirection,
                ["Sync.RevitMaterialMark"] = RevitMaterialMarkDirection,
                ["Sync.RevitTypeMark"] = RevitTypeMarkDirection,
                ["Sync.RevitTypeComment"] = RevitTypeCommentDirection,
                ["Sync.RevitMaterialComment"] = RevitMaterialCommentDirection,
                ["Sync.RevitKeynote"] = RevitKeynoteDirection
            };
            foreach (var entry in directionBoxes)
            {
                // The Tag holds the direction constant that is compared with and written to the
                // project settings; Content is only the label.
                entry.Value.Items.Add(new ComboBoxItem { Content = "Revit → Daldavel", Tag = SyncDirectionService.ToDaldavel });
                entry.Value.Items.Add(new ComboBoxItem { Content = "Daldavel → Revit", Tag = SyncDirectionService.ToRevit });
                string direction = ProjectSettingsService.GetValue(entry.Key);
                // A stored value that matches neither Tag, such as a key never saved, leaves the
                // box empty, and Save then skips that key.
                entry.Value.SelectedItem = entry.Value.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == direction);
            }

            KeynoteFilePathBox.Text = TypeKeynoteUtils.GetSavedKeynoteFilePathOrDocumentDefault();
            ViewModel.MhFields.SharedParamsFilePath = SharedParametersSyncService.GetDocumentSharedParametersFilePath();

            Loaded += async (_, __) => await LoadMhFieldsAsync();
        }

        private async Task LoadMhFieldsAsync()
        {
            ViewModel.MhFields.IsLoading = true;
            try
            {
                var projectId = Startup.ProjectExtensibleStorage.RetrieveVariableFromDocument("SelectedProjectId");
                await ViewModel.MhFields.LoadAsync(projectId);
                _mhLoaded = true;
            }
            catch (Exception ex)
            {
                // The error is only logged. _mhLoaded stays false, so Save leaves the MH enabled
                // state untouched.
                AppLogger.Instance.AddEx(ex, "Loading MH fields failed");
            }
            finally
            {
                ViewModel.MhFields.IsLoading = false;
                // Runs on success and failure alike, unlike the _mhLoaded flag.
                ViewModel.MhFields.MarkLoaded();
            }
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // Null when nothing is selected, in which case the keynote file check is skipped.
            string keynoteDirection = (string)(RevitKeynoteDirection.SelectedItem as ComboBoxItem)?.Tag;
            string keynoteFilePath = KeynoteFilePathBox.Text?.Trim();

            // The sync checks the same when keynotes go to Revit, and sends the user back here on failure.
            if (keynoteDirection == SyncDirectionService.ToRevit)
            {
                string keynoteError;
                // The up-to-date check runs only after the path passes validation. Either failure
                // shows its message and returns before anything is saved.
                if (!TypeKeynoteUtils.TryValidateKeynoteFilePath(keynoteFilePath, out keynoteError)
                    || !TypeKeynoteUtils.TryEnsureKeynoteFileUpToDate(keynoteFilePath, out keynoteError))
                {
                    ViewModel.KeynotePathErrorMessage = keynoteError;
                    return;
                }
            }

            // Two stores: the app-level source choice and the project's per-field directions.
            SettingsConfig.SetValue("Sync", ViewModel.DaldavelSelection ? "Daldavel" : "Revit");
            foreach (var entry in directionBoxes)
            {
                // A box left without a selection keeps its previously stored value.
                if (entry.Value.SelectedItem is ComboBoxItem item)
                    ProjectSettingsService.SetValue(entry.Key, (string)item.Tag);
            }
            // A blank path is not written, so an earlier stored path stays.
            if (!string.IsNullOrWhiteSpace(keynoteFilePath))
                Startup.ProjectExtensibleStorage.SaveVariableToDocument("KeynoteFilePath", keynoteFilePath);
            ViewModel.KeynotePathErrorMessage = null;

            // Without a loaded list there is no choice to save: saving it would disable every parameter.
            if (_mhLoaded && !await SaveMhFieldsAsync())
                return;

            // Reached only when the MH save succeeded or was skipped. A cancelled confirmation
            // keeps the window open, although the settings above are already written.
            Close();
        }

        /// <summary>
        /// Newly enabled parameters are first written into the shared-parameters file and loaded in
        /// Revit, after the user confirms; the enabled state is saved only then.
        /// </summary>
        private async Task<bool> SaveMhFieldsAsync()
        {
            var definitions = ViewModel.MhFields.GetAllDefinitions().ToList();
            var enabledIds = ViewModel.MhFields.GetEnabledParameterIds().ToList();
            string sharedParamsFilePath = ViewModel.MhFields.SharedParamsFilePath;

            var pending = SharedParametersSyncService.GetPendingChanges(definitions, enabledIds, sharedParamsFilePath);
            // With nothing pending, the dialog and the file update are skipped and only the
            // enabled state is saved.
            if (pending.NewFields.Count > 0 || pending.ExistingFields.Count > 0)
            {
                // A file access problem does not stop the save here. It is passed to the
                // confirmation window, and the path that window returns is used from then on.
                bool hasFileAccessError = !SharedParametersSyncService.TryValidateFileAccess(sharedParamsFilePath, out string fileError);
                bool? confirmed = LoadMhParamsConfirmWindow.Show(pending.NewFields, pending.ExistingFields, sharedParamsFilePath,
                    hasFileAccessError, fileError, out string resolvedPath, this);
                // Both a closed window (null) and a refusal (false) abort without saving the
                // enabled state.
                if (confirmed != true)
                    return false;

                if (!SharedParametersSyncService.TryUpdateSharedParametersFile(definitions, enabledIds, resolvedPath, out string updateError))
                {
                    MessageWindow.Show(updateError, false);
                    return false;
                }

                // The resolved path is stored in the view model only after the append and load
                // complete.
                await SharedParametersSyncService.AppendAndLoadAsync(enabledIds, resolvedPath);
                ViewModel.MhFields.SharedParamsFilePath = resolvedPath;
            }

            ViewModel.MhFields.SaveEnabledState();
            return true;
        }

        private void BrowseKeynote_Click(object sender, RoutedEventArgs e)
        {
            using (var openFileDialog = new WinForms.OpenFileDialog())
            {
                openFileDialog.Title = "Select Keynote File";
                openFileDialog.Filter = "Text files (*.txt)|*.txt";
                openFileDialog.CheckFileExists = true;
                openFileDialog.Multiselect = false;

                // Cancelling leaves the box unchanged; the chosen path is checked only on Save.
                if (RevitWindowHelper.ShowWinFormsDialog(this, openFileDialog) != WinForms.DialogResult.OK)
                    return;

                KeynoteFilePathBox.Text = openFileDialog.FileName;
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks on buttons, checkboxes and radio buttons must reach them rather than start a drag.
            if (e.OriginalSource is DependencyObject source && FindAncestor<ButtonBase>(source) != null)
                return;

            // DragMove requires the left button to be down and throws otherwise.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }
    }
}
