/*
 * Backs a confirmation view that lists new and existing fields and shows a file-access error for
 * the shared-parameters file path. Setting NewFields, ExistingFields or HasFileAccessError also
 * raises notifications for the Visibility and CanAppendAndLoad values computed from them. Those
 * computed values have no backing fields of their own. Once an error is flagged, each new
 * SharedParamsFilePath is rechecked through SharedParametersSyncService.TryValidateFileAccess, and
 * a passing check clears both the error and its message.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ObveRa.Common.Service;

namespace ObveRa.Common
{
    public class LoadMhParamsConfirmViewModel : ViewModelBase
    {
        private IEnumerable<string> _newFields;
        private IEnumerable<string> _existingFields;
        private bool _hasFileAccessError;
        private string _sharedParamsFilePath;
        private string _fileErrorMessage;

        public IEnumerable<string> NewFields
        {
            get => _newFields;
            set
            {
                _newFields = value;
                OnPropertyChanged(nameof(NewFields));
                OnPropertyChanged(nameof(NewFieldsVisibility));
            }
        }

        public IEnumerable<string> ExistingFields
        {
            get => _existingFields;
            set
            {
                _existingFields = value;
                OnPropertyChanged(nameof(ExistingFields));
                OnPropertyChanged(nameof(ExistingFieldsVisibility));
            }
        }

        public bool HasFileAccessError
        {
            get => _hasFileAccessError;
            set
            {
                _hasFileAccessError = value;
                OnPropertyChanged(nameof(HasFileAccessError));
                OnPropertyChanged(nameof(FileErrorVisibility));
                OnPropertyChanged(nameof(CanAppendAndLoad));
            }
        }

        public string SharedParamsFilePath
        {
            get => _sharedParamsFilePath;
            set
            {
                // Null is stored as an empty string, so the validator below receives empty text
                // rather than null.
                _sharedParamsFilePath = value ?? string.Empty;
                OnPropertyChanged(nameof(SharedParamsFilePath));
                // Validation runs only while an error is flagged; a path set while no error is
                // flagged is not checked here.
                if (_hasFileAccessError)
                    UpdateFileAccessValidation();
            }
        }

        public string FileErrorMessage
        {
            get => _fileErrorMessage;
            set { _fileErrorMessage = value; OnPropertyChanged(nameof(FileErrorMessage)); }
        }

        /// <summary>
        /// Any() enumerates the sequence on every read; a null or empty sequence collapses the
        /// section.
        /// </summary>
        public Visibility NewFieldsVisibility =>
            _newFields != null && _newFields.Any() ? Visibility.Visible : Visibility.Collapsed;

        public Visibility ExistingFieldsVisibility =>
            _existingFields != null && _existingFields.Any() ? Visibility.Visible : Visibility.Collapsed;

        public Visibility FileErrorVisibility =>
            _hasFileAccessError ? Visibility.Visible : Visibility.Collapsed;

        public bool CanAppendAndLoad => !_hasFileAccessError;

        private void UpdateFileAccessValidation()
        {
            if (SharedParametersSyncService.TryValidateFileAccess(_sharedParamsFilePath, out var errorMessage))
            {
                // Going through the property raises the FileErrorVisibility and CanAppendAndLoad
                // notifications, which hides the error and allows the append.
                HasFileAccessError = false;
                FileErrorMessage = string.Empty;
            }
            else
            {
                // On failure the error flag stays true and only the message changes;
                // CanAppendAndLoad is raised again, but its value stays false.
                FileErrorMessage = errorMessage;
                OnPropertyChanged(nameof(CanAppendAndLoad));
            }
        }
    }
}
