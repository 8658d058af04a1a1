/*
 * Wraps each IApiRepository call so that callers get a fallback value instead of an exception.
 * Most repository wrappers catch any exception, show it in an error MessageWindow, log it through
 * AppLogger and return an empty list or false. Logout, the add-in version check, the MasterFormat
 * tree fetch and the shared-parameter lookup only log before returning false, null or an empty
 * list. CheckIfTokenIsExpired passes exceptions straight through. The repository is injected once
 * and shared by every call, and GetMhSharedParametersAsync builds on GetCustomScheduleColumnsAsync
 * rather than calling the repository itself.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ObveRa.Common.Models;
using ObveRa.Common.Repository;
using ObveRa.Common.Utils;

namespace ObveRa.Common.Service
{
    public class ApiService : IApiService
    {
        /// <summary>
        /// The only state the service holds; every method delegates to it, so its failure behaviour
        /// decides which catch blocks fire.
        /// </summary>
        private readonly IApiRepository _repository;

        public ApiService(IApiRepository repository)
        {
            _repository = repository;
        }
        /// <summary>
        /// An already expired token returns true without calling the repository. Otherwise the
        /// repository's success flag is only written to the log: any call that completes returns
        /// true, and only an exception gives false, logged but not shown to the user.
        /// </summary>
        public async Task<bool> Logout(string token)
        {
            try
            {
                if(await _repository.CheckIfTokenIsExpired(token))
                {
                    return true;
                }
                bool success = await _repository.Logout();
                AppLogger.Instance.AddInformation($"User logout completed. Success: {success}");
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Instance.AddEx(ex, $"User logout failed. Error: {ex.Message}");
                return false;
            }
        }
        public async Task<List<Project>> FetchProjectsAsync()
        {
            try
            {
                // Passes null as the argument, and returns whatever list the repository gives
                // back, including a null one, without copying or checking it.
                List<Project> projects = await _repository.GetProjectsAsync(null);

                return projects;
            }
            catch (Exception ex)
            {
                MessageWindow.Show($"Error fetching projects: {ex.Message}", isError: true);
                AppLogger.Instance.AddEx(ex, $"Error fetching projects: {ex.Message}");
                return new List<Project>();
            }
        }

        public async Task<List<DaldavelCategory>> FetchCategoriesAsync(string projectId)
        {
            try
            {
                List<DaldavelCategory> categories = await _repository.GetCategoriesAsync(projectId);

                return categories;
            }
            catch (Exception ex)
            {
                MessageWindow.Show($"Error fetching categories: {ex.Message}", isError: true);
                AppLogger.Instance.AddEx(ex, $"Error fetching categories: {ex.Message}");
                return new List<DaldavelCategory>();
            }
        }

        public async Task<List<Product>> FetchProductsAsync(
      string projectId = null,
      List<string> categoryIds = null,
      List<string> productNames = null,
      List<string> customColumnIds = null,
      List<string> daldavelFeatureColumnIds = null,
      List<string> specialColumnIds = null)
        {
            try
            {
                // Every filter argument is optional and is forwarded unchanged, so a call with no
                // arguments leaves all filtering to the repository.
                List<Product> products = await _repository.GetProductsAsync(
                    projectId, categoryIds, productNames, customColumnIds, daldavelFeatureColumnIds, specialColumnIds);

                // A null result skips the loop and is returned as null; otherwise each product
                // with no image gets one built from colour 255, 255, 255, so no returned product
                // has a null ProductImageUrl.
                if (products != null)
                {
                    foreach (var product in products)
                    {
                        if (product.ProductImageUrl == null)
                        {
                            product.ProductImageUrl = ImageUtils.CreateBitmapImageFromColor(255, 255, 255);
                        }
                    }
                }
                return products;
            }
            catch (Exception ex)
            {
                MessageWindow.Show($"Retrieving products from Daldavel failed. Error: {ex.Message}", isError: true);
                AppLogger.Instance.AddEx(ex, $"Retrieving products from Daldavel failed. Error: {ex.Message}");
                return new List<Product>();
            }
        }

        /// <summary>
        /// No try block here, unlike Logout, which wraps the same repository call: a failure
        /// reaches the caller as an exception.
        /// </summary>
        public async Task<bool> CheckIfTokenIsExpired(string token)
        {
            return await _repository.CheckIfTokenIsExpired(token);
        }

        public async Task<bool> UnlinkProject(string projectId)
        {
            try
            {
                // True means only that the awaited call finished without throwing; no result from
                // the repository is checked.
                await _repository.UnlinkProjectAsync(projectId);
                return true;
            }
            catch (Exception ex)
            {
                MessageWindow.Show($"Unlink project failed. Error: {ex.Message}", isError: true);
                AppLogger.Instance.AddEx(ex, $"Unlink project failed. Error: {ex.Message}");
                return false;
            }
        }
        public async Task<bool> UpdateProject(string projectId, string revitId, string revitModelName)
        {
            try
            {
                await _repository.UpdateProjectAsync(projectId, revitId, revitModelName);
                return true;
            }
            catch (Exception ex)
            {
                MessageWindow.Show($"Link project failed. Error: {ex.Message}", isError: true);
                AppLogger.Instance.AddEx(ex, $"Link project failed. Error: {ex.Message}");
                return false;
            }
        }

        public async Task<bool> UpdateScheduleRowsAsync(string projectId, DTO.RowListDTO rowListDTO)
        {
            try
            {
                await _repository.UpdateScheduleRowsAsync(projectId, rowListDTO);
                return true;
            }
            catch (Exception ex)
            {
                MessageWindow.Show($"Update Row failed. Error: {ex.Message}", isError: true);
                AppLogger.Instance.AddEx(ex, $"Update Row. Error: {ex.Message}");
                return false;
            }
        }

        public async Task<List<ScheduleCustomColumn>> GetCustomScheduleColumnsAsync(string projectId)
        {
            try
            {
                return await _repository.GetCustomScheduleColumnsAsync(projectId);
            }
            catch (Exception ex)
            {
                MessageWindow.Show($"Get Custom Revit Columns Failed. Error: {ex.Message}", isError: true);
                AppLogger.Instance.AddEx(ex, $"Get Custom Revit Columns Failed. Error: {ex.Message}");
                return new List<ScheduleCustomColumn>();
            }
        }

        public async Task<DTO.VersionCheckResponseDTO?> CheckAddinVersionAsync(string version, string revitVersion, string environment)
        {
            var request = new DTO.VersionCheckRequestDTO
            {
                Version = version,
                RevitVersion = revitVersion,
                Environment = environment
            };

            // The token cancels the request after five seconds; the resulting cancellation
            // exception is caught like any other, so a slow server yields null, and no message
            // window is shown.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
            {
                try
                {
                    return await _repository.CheckAddinVersionAsync(request, cts.Token);
                }
                catch (Exception ex)
                {
                    AppLogger.Instance.AddEx(ex, $"Addin version check failed. Error: {ex.Message}");
                    return null; // Fail silently or return null if API fails
                }
            }
        }

        public async Task<DTO.MasterFormatTreeResponseDTO?> FetchMasterFormatTreeAsync(string projectId, List<string> scheduleRowIds)
        {
            try
            {
                // A null id list becomes an empty one. Take equals the id count when there are
                // ids, else 100: three ids give Take 3, while null or an empty list gives Take
                // 100. Skip is always 0.
                var request = new DTO.MasterFormatTreeRequestDTO
                {
                    ScheduleRowIds = scheduleRowIds ?? new List<string>(),
                    Skip = 0,
                    Take = scheduleRowIds?.Count > 0 ? scheduleRowIds.Count : 100
                };

                return await _repository.GetMasterFormatTreeAsync(projectId, request);
            }
            catch (Exception ex)
            {
                AppLogger.Instance.AddEx(ex, $"Fetch MasterFormat tree failed. Error: {ex.Message}");
                return null;
            }
        }

        public async Task<List<MhSharedParameterDefinition>> GetMhSharedParametersAsync(string projectId)
        {
            try
            {
                // GetCustomScheduleColumnsAsync already catches repository failures, shows a
                // message and returns an empty list, so a failed fetch reaches the mapper as no
                // columns; this catch then only sees errors from the mapping step.
                var columns = await GetCustomScheduleColumnsAsync(projectId);
                var parameters = SharedParametersSyncService.MapScheduleColumnsToDefinitions(columns);

                return parameters;
            }
            catch (Exception ex)
            {
                AppLogger.Instance.AddEx(ex, $"Get MH shared parameters failed. Error: {ex.Message}");
                return new List<MhSharedParameterDefinition>();
            }
        }
    }
}
