using ObveRa.Common.DTO;
using ObveRa.Common.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObveRa.Common.Service
{
    /// <summary>
    /// Higher-level calls over the backend; unlike the repository, project fetching takes no token,
    /// so the service must supply authentication itself.
    /// </summary>
    public interface IApiService
    {
        /// <summary>
        /// Backend logout.
        /// </summary>
        Task<bool> Logout(string token);
        
        // Checks whether the given token has expired.
        Task<bool> CheckIfTokenIsExpired(string token);
        /// <summary>
        /// Fetches the projects available to the authenticated user. 
        /// </summary>
        Task<List<Project>> FetchProjectsAsync();
        /// <summary>
        /// Fetches all the categories of a given project
        /// </summary>
        Task<List<DaldavelCategory>> FetchCategoriesAsync(string projectId);
        /// <summary>
        /// Fetches the list of products and product columns from the server
        /// </summary>
        Task<List<Product>> FetchProductsAsync(string projectId = null, List<string> categoryIds = null, List<string> productNames = null, List<string> customColumnIds = null, List<string> daldavelFeatureColumnIds = null, List<string> specialColumnIds = null);
        /// <summary>
        /// API Call to receive unlink request and make the project unlink by setting project revit id and revit name fields to null
        /// </summary>
        Task<bool> UnlinkProject(string projectId);

        /// <summary>
        /// API Call to update the revit id and revit document name
        /// </summary>
        Task<bool> UpdateProject(string projectId, string revitId, string revitModelName);
        /// <summary>
        /// Updates the schedule rows asynchronously with the specified row data.
        /// </summary>
        /// <param name="projectId">The unique identifier of the project.</param>
        /// <param name="rowListDTO">The data transfer object containing the rows to be updated.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains a boolean indicating whether the rows were updated successfully.</returns>
        Task<bool> UpdateScheduleRowsAsync(string projectId, RowListDTO rowListDTO);
        /// <summary>
        /// Fetches the list of Custom Columns from the given project
        /// </summary>

        Task<List<ScheduleCustomColumn>> GetCustomScheduleColumnsAsync(string projectId);
        /// <summary>
        /// Pulls the master format tree for the given project.
        /// </summary>
        /// <param name="projectId">Project GUID.</param>
        /// <param name="scheduleRowIds">Schedule-row GUIDs to consider.</param>
        Task<MasterFormatTreeResponseDTO> FetchMasterFormatTreeAsync(
            string projectId,
            List<string> scheduleRowIds);

        // Checks whether the installed add-in version is still supported.
        Task<VersionCheckResponseDTO> CheckAddinVersionAsync(
            string version,
            string revitVersion,
            string environment);
        
        /// <summary>
        /// Returns the shared parameter definitions for a project; callers compare them against the
        /// open file to set MhParameterStatus.
        /// </summary>
        Task<List<MhSharedParameterDefinition>> GetMhSharedParametersAsync(string projectId);
    }
}
