/*
 * Builds the view model for a shared-parameter configuration screen. LoadAsync gets the available
 * parameter definitions and the saved project state from SharedParametersSyncService. It makes one
 * category group for each enum value and wraps each definition in a row that tracks whether it is
 * enabled. Toggling a row, changing the shared-parameters file path and saving all lead to
 * RefreshStatus calls on rows, each given a one-row temporary state, the file path and the stored
 * project state. SearchText pushes its value to every category and row, and content stays hidden
 * until MarkLoaded has run and IsLoading is false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ObveRa.Common.Models;
using ObveRa.Common.Service;

namespace ObveRa.Common
{
    public class MhFieldsConfigViewModel : ViewModelBase
    {
        public MhFieldsConfigViewModel()
        {
            Categories = new ObservableCollection<MhParameterCategoryGroupViewModel>();
        }

        public ObservableCollection<MhParameterCategoryGroupViewModel> Categories { get; }

        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (_isLoading != value)
                {
                    _isLoading = value;
                    OnPropertyChanged(nameof(IsLoading));
                    OnPropertyChanged(nameof(ContentVisibility));
                }
            }
        }

        private bool _hasLoaded;
        /// <summary>
        /// Visible only once MarkLoaded has run and no load is in progress; before the first
        /// MarkLoaded it stays collapsed even when IsLoading is false.
        /// </summary>
        public Visibility ContentVisibility =>
            (!IsLoading && _hasLoaded) ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// One-shot: later calls return early without raising anything, so the flag never goes back
        /// to false.
        /// </summary>
        public void MarkLoaded()
        {
            if (_hasLoaded) return;
            _hasLoaded = true;
            OnPropertyChanged(nameof(ContentVisibility));
        }

        private string _sharedParamsFilePath = string.Empty;
        public string SharedParamsFilePath
        {
            get => _sharedParamsFilePath;
            set
            {
                // The comparison uses the raw value, so assigning null while the path is already
                // empty still counts as a change, stores empty and refreshes every row; statuses
                // are refreshed before the change notification fires.
                if (_sharedParamsFilePath != value)
                {
                    _sharedParamsFilePath = value ?? string.Empty;
                    RefreshAllStatuses();
                    OnPropertyChanged(nameof(SharedParamsFilePath));
                }
            }
        }

        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            set
            {
                // As with the file path, null is compared raw and stored as empty, and
                // IsSearchActive is notified before rows are re-filtered.
                if (_searchText != value)
                {
                    _searchText = value ?? string.Empty;
                    OnPropertyChanged(nameof(SearchText));
                    OnPropertyChanged(nameof(IsSearchActive));
                    ApplySearchFilter();
                }
            }
        }

        /// <summary>
        /// Whitespace-only text counts as no search, though rows still receive the raw text.
        /// </summary>
        public bool IsSearchActive => !string.IsNullOrWhiteSpace(_searchText);

        /// <summary>
        /// Rebuilds Categories from scratch; every enum value gets a group in enum declaration
        /// order, so categories without definitions still appear empty.
        /// </summary>
        public async Task LoadAsync(string projectId)
        {
            var definitions = await SharedParametersSyncService.GetAvailableParametersAsync(projectId);
            var state = SharedParametersSyncService.ReadProjectState();

            var byCategory = definitions
                .GroupBy(d => d.Category)
                .ToDictionary(g => g.Key, g => g.ToList());

            Categories.Clear();

            foreach (MhParameterCategory cat in Enum.GetValues(typeof(MhParameterCategory)))
            {
                // Leaves defs null for a category with no definitions; the next line substitutes
                // an empty list.
                byCategory.TryGetValue(cat, out var defs);
                defs ??= new List<MhSharedParameterDefinition>();

                var group = new MhParameterCategoryGroupViewModel(cat, GetCategoryDisplayName(cat), GetCategoryIcon(cat));

                foreach (var d in defs.OrderBy(x => x.Order).ThenBy(x => x.DisplayName))
                {
                    // The enabled flag comes from the saved state's id set, so ids missing from it
                    // start disabled.
                    var row = new MhParameterRowViewModel(d)
                    {
                        IsEnabled = state.EnabledParameterIds.Contains(d.Id),
                    };
                    // Lets each later toggle of IsEnabled refresh that row's status.
                    row.PropertyChanged += Row_PropertyChanged;
                    row.RefreshStatus(BuildTempState(row), SharedParamsFilePath, state);
                    group.Parameters.Add(row);
                }

                // Runs after every row is added so the group's all-enabled flag reflects the full
                // list.
                group.SyncIsAllEnabledFromParameters();

                // Only the company data group gets a logo: the first non-blank CompanyLogoUrl in
                // the same Order/DisplayName ordering, or null when there is none.
                if (cat == MhParameterCategory.CompanyData)
                {
                    var firstLogo = defs
                        .OrderBy(x => x.Order).ThenBy(x => x.DisplayName)
                        .Select(x => x.CompanyLogoUrl)
                        .FirstOrDefault(url => !string.IsNullOrWhiteSpace(url));
                    group.TryLoadCategoryLogo(firstLogo);
                }

                Categories.Add(group);
            }

            // Reapplies the current search so a reload keeps the text the user typed.
            ApplySearchFilter();
        }

        /// <summary>
        /// Lazy query, so it reflects rows and enabled flags at the time it is enumerated.
        /// </summary>
        public IEnumerable<string> GetEnabledParameterIds()
        {
            return Categories
                .SelectMany(c => c.Parameters)
                .Where(p => p.IsEnabled)
                .Select(p => p.ParameterId);
        }

        public IEnumerable<MhSharedParameterDefinition> GetAllDefinitions()
        {
            return Categories.SelectMany(c => c.Parameters).Select(p => p.Definition);
        }

        /// <summary>
        /// Builds a state holding only the enabled ids with ordinal comparison, saves it, then
        /// refreshes rows against the state read back from the service.
        /// </summary>
        public void SaveEnabledState()
        {
            var state = new MhSharedParamsProjectState
            {
                EnabledParameterIds = new HashSet<string>(GetEnabledParameterIds(), StringComparer.Ordinal),
            };
            SharedParametersSyncService.SaveProjectState(state);
            RefreshAllStatuses();
        }

        private void Row_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Reacts only to IsEnabled changes and re-reads the project state from the service on
            // every toggle.
            if (sender is MhParameterRowViewModel row && e.PropertyName == nameof(MhParameterRowViewModel.IsEnabled))
            {
                row.RefreshStatus(BuildTempState(row), SharedParamsFilePath, SharedParametersSyncService.ReadProjectState());
            }
        }

        private void RefreshAllStatuses()
        {
            var state = SharedParametersSyncService.ReadProjectState();
            foreach (var c in Categories)
                foreach (var p in c.Parameters)
                    p.RefreshStatus(BuildTempState(p), SharedParamsFilePath, state);
        }

        /// <summary>
        /// Holds just this row's id when it is enabled and an empty set otherwise; for example, an
        /// enabled row with id P1 yields the set {P1}.
        /// </summary>
        private static MhSharedParamsProjectState BuildTempState(MhParameterRowViewModel row)
        {
            var temp = new MhSharedParamsProjectState();
            temp.EnabledParameterIds = new HashSet<string>(
                row.IsEnabled ? new[] { row.ParameterId } : Enumerable.Empty<string>(),
                StringComparer.Ordinal);
            return temp;
        }

        private static string GetCategoryDisplayName(MhParameterCategory category)
        {
            // Enum values not listed fall back to the enum's own name.
            return category switch
            {
                MhParameterCategory.ProjectData => "Project Data",
                MhParameterCategory.CompanyData => "Company Data",
                MhParameterCategory.SpecialCompanyData => "Special Company Data",
                MhParameterCategory.ProductData => "Product Data",
                _ => category.ToString(),
            };
        }

        private static string GetCategoryIcon(MhParameterCategory category)
        {
            // Enum values not listed reuse the project-data icon key.
            return category switch
            {
                MhParameterCategory.ProjectData => "project-data",
                MhParameterCategory.CompanyData => "company-data",
                MhParameterCategory.SpecialCompanyData => "special-company-data",
                MhParameterCategory.ProductData => "product-data",
                _ => "project-data",
            };
        }

        /// <summary>
        /// Category groups get only the on/off flag, while each row receives the raw text to decide
        /// its own visibility.
        /// </summary>
        private void ApplySearchFilter()
        {
            bool active = IsSearchActive;
            foreach (var category in Categories)
            {
                category.IsSearchActive = active;
                foreach (var p in category.Parameters)
                    p.UpdateSearchVisibility(_searchText);
            }
        }
    }
}
