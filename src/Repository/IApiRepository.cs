using ObveRa.Common.DTO;
using ObveRa.Common.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObveRa.Common.Repository
{
    /// <summary>
    /// Raw backend calls; most methods take a projectId, while the project list needs the caller's
    /// token.
    /// </summary>
    public interface IApiRepository
    {
        Task<bool> Logout();
        /// <summary>
        /// Takes the token explicitly, unlike the project-scoped calls below.
        /// </summary>
        Task<bool> CheckIfTokenIsExpired(string token);
        // Pulls the project list the active user has access to from the backend.
        Task<List<Project>> GetProjectsAsync(string token);
        // Pulls the DaldavelCategory list for a given project.
        Task<List<DaldavelCategory>> GetCategoriesAsync(string projectId);
        // Pulls the products for the active project's schedule.
        Task<List<Product>> GetProductsAsync(string projectId, List<string> categoryIds=null, List<string> productNames =null, List<string> customColumnIds = null, List<string> daldavelFeatureColumnIds = null, List<string> specialColumnIds = null);
        // Https call to tell the daldavel project that the project is unlinked and revit id and revit name is set to null
        Task<bool> UnlinkProjectAsync(string projectId);
        // Https call to update the revit id and revit model name of the daldavel project
        Task<bool> UpdateProjectAsync(string projectId, string revitId, string revitModelName);
        // Https Request to Update Revit Element Ids to Database
        Task<bool> UpdateScheduleRowsAsync(string projectId, RowListDTO rowListDTO);
        // Pulls all the custom columns of a given project
        Task<List<ScheduleCustomColumn>> GetCustomScheduleColumnsAsync(string projectId);
        // Pulls the master format tree for the given project.
        Task<MasterFormatTreeResponseDTO> GetMasterFormatTreeAsync(string projectId, MasterFormatTreeRequestDTO request);
        // Checks whether the installed add-in version is still supported.
        Task<VersionCheckResponseDTO> CheckAddinVersionAsync(
            VersionCheckRequestDTO request,
            System.Threading.CancellationToken cancellationToken);

        // Gets revitParameter from Backend.
        Task<List<MhSharedParameterDefinition>> GetMhSharedParametersAsync(string projectId);

    }
}
