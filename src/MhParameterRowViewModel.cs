/*
 * Presents one shared-parameter definition as a row. Identity and icon fields are copied once from
 * the definition in the constructor. Badges, tooltip and labels are computed from Category,
 * FieldSource and Status on each read. When the definition has a logo URL, the image loads in the
 * background and, once set, replaces the geometry icon through the two visibility properties. The
 * owning group watches IsEnabled, and outside callers use UpdateSearchVisibility to filter the row
 * and RefreshStatus to recompute its status through SharedParametersSyncService.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using ObveRa.Common.Models;
using ObveRa.Common.Service;
using ObveRa.Common.Utils;

namespace ObveRa.Common
{
    public class MhParameterRowViewModel : INotifyPropertyChanged
    {
        private bool _isEnabled;
        private MhParameterStatus _status;
        private ImageSource _categoryIconImage;
        private bool _isSearchVisible = true;

        public MhParameterRowViewModel(MhSharedParameterDefinition definition)
        {
            // The definition must be non-null; its members are read directly below.
            Definition = definition;
            ParameterId = definition.Id;
            DisplayName = definition.DisplayName;
            RevitParamName = definition.RevitParamName;
            CategoryIcon = definition.CategoryIcon;
            SettingTypeIcon = definition.SettingTypeIcon;
            FieldSource = definition.FieldSource;
            Category = definition.Category;

            if (!string.IsNullOrWhiteSpace(definition.CompanyLogoUrl))
            {
                // Started from the constructor without awaiting, so the row is usable at once and
                // the image arrives later.
                _ = LoadCompanyLogoAsync(definition.CompanyLogoUrl);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public MhSharedParameterDefinition Definition { get; }
        public string ParameterId { get; }
        public string DisplayName { get; }
        public string RevitParamName { get; }
        public string CategoryIcon { get; }
        public string SettingTypeIcon { get; }
        public string FieldSource { get; }
        public MhParameterCategory Category { get; }
        
        public string FieldTypeTooltip
        {
            get
            {
                // Only these three categories get a tooltip from the service; every other category
                // returns null, which shows no tooltip.
                if (Category == MhParameterCategory.CompanyData || Category == MhParameterCategory.SpecialCompanyData || Category == MhParameterCategory.ProductData)
                    return SharedParametersSyncService.ResolveFieldTypeTooltip(FieldSource);
                return null;
            }
        }
        public Geometry CategoryIconGeometry => MhIconResolver.ResolveGeometry(CategoryIcon);

        public ImageSource CategoryIconImage
        {
            get => _categoryIconImage;
            private set
            {
                if (ReferenceEquals(_categoryIconImage, value))
                    return;

                _categoryIconImage = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsCategoryLogoVisible));
                OnPropertyChanged(nameof(IsCategoryIconGeometryVisible));
            }
        }

        public Geometry SettingTypeIconGeometry => MhIconResolver.ResolveGeometry(SettingTypeIcon);

        public Visibility IsCategoryLogoVisible => CategoryIconImage != null ? Visibility.Visible : Visibility.Collapsed;
        public Visibility IsCategoryIconGeometryVisible => CategoryIconImage == null ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Ordinal, case-sensitive matches against two literal FieldSource values each; a null
        /// FieldSource shows neither badge.
        /// </summary>
        public Visibility DecisionBadgeVisibility => string.Equals(FieldSource, "DaldavelDecisionField", System.StringComparison.Ordinal) || string.Equals(FieldSource, "CompanyDecisionField", System.StringComparison.Ordinal) ? Visibility.Visible : Visibility.Collapsed;
        public Visibility InformationBadgeVisibility => string.Equals(FieldSource, "DaldavelInformationField", System.StringComparison.Ordinal) || string.Equals(FieldSource, "CompanyInformationField", System.StringComparison.Ordinal) ? Visibility.Visible : Visibility.Collapsed;
        public Visibility SpecialCompanyStarBadgeVisibility => Category == MhParameterCategory.SpecialCompanyData ? Visibility.Visible : Visibility.Collapsed;

        public string RevitParamLabel => $"Revit Param: {RevitParamName}";

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                if (_isEnabled == value)
                    return;

                _isEnabled = value;
                OnPropertyChanged();
            }
        }

        public MhParameterStatus Status
        {
            get => _status;
            set
            {
                if (_status == value)
                    return;

                // The four extra notifications cover every computed property that reads Status.
                _status = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(StatusLabel));
                OnPropertyChanged(nameof(ShowRevitParamName));
                OnPropertyChanged(nameof(ShowStatusBorder));
                OnPropertyChanged(nameof(IsActiveStatus));
            }
        }

        /// <summary>
        /// None, and any value not listed, reads as "Not enabled".
        /// </summary>
        public string StatusLabel =>
            Status switch
            {
                MhParameterStatus.New => "New",
                MhParameterStatus.ExistingInFile => "Existing",
                MhParameterStatus.Active => "Active",
                _ => "Not enabled"
            };

        public bool ShowRevitParamName => Status != MhParameterStatus.None;
        public bool ShowStatusBorder => Status != MhParameterStatus.None;
        public bool IsActiveStatus => Status == MhParameterStatus.Active;

        public bool IsSearchVisible
        {
            get => _isSearchVisible;
            private set
            {
                if (_isSearchVisible == value)
                    return;

                _isSearchVisible = value;
                OnPropertyChanged();
            }
        }

        public void UpdateSearchVisibility(string searchText)
        {
            // A null, empty or whitespace search shows the row.
            if (string.IsNullOrWhiteSpace(searchText))
            {
                IsSearchVisible = true;
                return;
            }

            // Matching is a trimmed, case-insensitive substring test on DisplayName or
            // RevitParamName; for example, "  wall " matches the display name "Wall Height".
            var term = searchText.Trim();
            IsSearchVisible =
                DisplayName.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0 ||
                RevitParamName.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public void RefreshStatus(MhSharedParamsProjectState projectState, string sharedParamsFilePath, MhSharedParamsProjectState savedState = null)
        {
            // The state handed to the service holds only this row's ParameterId, and only when
            // IsEnabled is true; otherwise its set is empty. Ids are compared ordinally.
            var state = new MhSharedParamsProjectState
            {
                EnabledParameterIds = new System.Collections.Generic.HashSet<string>(
                    IsEnabled ? new[] { ParameterId } : System.Linq.Enumerable.Empty<string>(),
                    StringComparer.Ordinal),
            };

            // The service resolves the status from the definition, this one-row state, the file
            // path and the optional saved state. Assigning it raises the dependent notifications
            // only when the status changes.
            Status = SharedParametersSyncService.ResolveParameterStatus(
                Definition,
                state,
                sharedParamsFilePath,
                savedState);
        }

        private async Task LoadCompanyLogoAsync(string companyLogoUrl)
        {
            try
            {
                // Same background load pattern as the group logo, but at 36 by 36. Failures are
                // logged and the row keeps its geometry icon.
                var image = await Task.Run(() => ImageUtils.LoadImageFromUrl(companyLogoUrl.Trim(), 36, 36));
                if (Application.Current?.Dispatcher is { } dispatcher)
                {
                    await dispatcher.InvokeAsync(() => CategoryIconImage = image);
                }
                else
                {
                    CategoryIconImage = image;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Instance.AddEx(ex, $"Failed to load company logo from {companyLogoUrl}");
            }
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
