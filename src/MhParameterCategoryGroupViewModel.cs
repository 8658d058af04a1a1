/*
 * Groups the parameter rows of one category for display. It carries expand and search flags, an
 * icon and a select-all flag. The icon is either a resolved geometry or, for CompanyData groups,
 * an image loaded in the background. IsAllEnabled works in both directions: setting it pushes the
 * value onto every row, and each row's IsEnabled change or any add or remove in Parameters
 * recomputes it from the rows. The _isUpdatingAllEnabled guard stops the per-row notifications
 * during a push from triggering recomputes mid-loop. SetIsAllEnabledSilently writes the field
 * without pushing back onto the rows.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using ObveRa.Common.Models;
using ObveRa.Common.Utils;

namespace ObveRa.Common
{
    public class MhParameterCategoryGroupViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Groups start expanded.
        /// </summary>
        private bool _isExpanded = true;
        private bool _isAllEnabled;
        private bool _isSearchActive;
        private bool _isUpdatingAllEnabled;
        private ImageSource _categoryIconImage;

        public MhParameterCategoryGroupViewModel(MhParameterCategory category, string categoryName, string categoryIcon)
        {
            Category = category;
            CategoryName = categoryName;
            CategoryIcon = categoryIcon;
            Parameters = new ObservableCollection<MhParameterRowViewModel>();
            // Subscribing before any rows exist lets the handler attach to each row added later.
            Parameters.CollectionChanged += Parameters_CollectionChanged;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public MhParameterCategory Category { get; }
        public string CategoryName { get; }
        public string CategoryIcon { get; }

        public Geometry CategoryIconGeometry => MhIconResolver.ResolveGeometry(CategoryIcon);

        public ImageSource CategoryIconImage
        {
            get => _categoryIconImage;
            private set
            {
                // Compares references, so assigning the same image instance skips the three
                // notifications.
                if (ReferenceEquals(_categoryIconImage, value))
                    return;

                _categoryIconImage = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsCategoryLogoVisible));
                OnPropertyChanged(nameof(IsCategoryIconGeometryVisible));
            }
        }

        public Visibility IsCategoryLogoVisible => CategoryIconImage != null ? Visibility.Visible : Visibility.Collapsed;
        public Visibility IsCategoryIconGeometryVisible => CategoryIconImage == null ? Visibility.Visible : Visibility.Collapsed;
        public Visibility SpecialCompanyStarBadgeVisibility => Category == MhParameterCategory.SpecialCompanyData ? Visibility.Visible : Visibility.Collapsed;

        public void TryLoadCategoryLogo(string companyLogoUrl)
        {
            // Only CompanyData groups with a non-blank URL load a logo; every other group keeps
            // its geometry icon.
            if (Category != MhParameterCategory.CompanyData || string.IsNullOrWhiteSpace(companyLogoUrl))
                return;

            // The task is discarded on purpose; failures are logged inside LoadCategoryLogoAsync
            // and do not reach the caller.
            _ = LoadCategoryLogoAsync(companyLogoUrl);
        }
        
        public ObservableCollection<MhParameterRowViewModel> Parameters { get; }

        public bool IsAllEnabled
        {
            get => _isAllEnabled;
            set
            {
                if (_isAllEnabled == value)
                    return;

                _isAllEnabled = value;
                // Set before the loop so each row's IsEnabled notification is ignored by
                // Parameter_PropertyChanged; the finally block clears it even if a row's setter
                // throws.
                _isUpdatingAllEnabled = true;

                try
                {
                    foreach (var parameter in Parameters)
                    {
                        parameter.IsEnabled = value;
                    }
                }
                finally
                {
                    _isUpdatingAllEnabled = false;
                }

                OnPropertyChanged();
            }
        }

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded == value)
                    return;

                _isExpanded = value;
                OnPropertyChanged();
            }
        }

        public bool IsSearchActive
        {
            get => _isSearchActive;
            set
            {
                if (_isSearchActive == value)
                    return;

                _isSearchActive = value;
                OnPropertyChanged();
            }
        }

        public void SyncIsAllEnabledFromParameters()
        {
            // An empty group counts as not all enabled. For example, three rows with one disabled
            // give false, and three enabled rows give true.
            var allEnabled = Parameters.Any() && Parameters.All(p => p.IsEnabled);
            SetIsAllEnabledSilently(allEnabled);
        }

        private async Task LoadCategoryLogoAsync(string companyLogoUrl)
        {
            try
            {
                // The image is decoded on a thread-pool thread at 40 by 40. The result is assigned
                // through the application dispatcher when one exists; otherwise it is assigned
                // directly on the continuing thread.
                var image = await Task.Run(() => ImageUtils.LoadImageFromUrl(companyLogoUrl.Trim(), 40, 40));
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
                // Any load failure is logged and swallowed, so the group keeps showing its
                // geometry icon.
                AppLogger.Instance.AddEx(ex, $"Failed to load category logo from {companyLogoUrl}");
            }
        }
        
        private void Parameters_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Removed rows are detached and added rows attached before the recompute below.
            if (e.OldItems != null)
            {
                foreach (MhParameterRowViewModel parameter in e.OldItems)
                {
                    parameter.PropertyChanged -= Parameter_PropertyChanged;
                }
            }

            if (e.NewItems != null)
            {
                foreach (MhParameterRowViewModel parameter in e.NewItems)
                {
                    parameter.PropertyChanged += Parameter_PropertyChanged;
                }
            }

            // Recomputes after every change; for example, adding a disabled row to an all-enabled
            // group turns IsAllEnabled false.
            SyncIsAllEnabledFromParameters();
        }

        private void Parameter_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Ignores notifications raised during a push from IsAllEnabled, as well as any row
            // property other than IsEnabled.
            if (_isUpdatingAllEnabled || e.PropertyName != nameof(MhParameterRowViewModel.IsEnabled))
                return;

            SyncIsAllEnabledFromParameters();
        }

        private void SetIsAllEnabledSilently(bool value)
        {
            // Unlike the public setter, this never touches the rows, so recomputing from them
            // cannot loop back.
            if (_isAllEnabled == value)
                return;

            _isAllEnabled = value;
            OnPropertyChanged(nameof(IsAllEnabled));
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
