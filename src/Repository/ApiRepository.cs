/*
 * Sends the add-in's HTTP calls to the platform API and turns the JSON replies into model and DTO
 * objects. Most request methods build a request against ConfigurationManager.ApiUrl and add a
 * Bearer Authorization header from ConfigurationManager.access_token or from a passed token. They
 * then send it through the single injected HttpClient and call EnsureSuccessStatusCode, so a reply
 * that is not a success reaches the caller as an HttpRequestException. The version check is sent
 * without a token. Logout is the method that changes shared state: after the server accepts the
 * sign-out, it deletes the stored token and clears the in-memory one. CheckIfTokenIsExpired and
 * GetMhSharedParametersAsync are built on top of the other calls here.
 */
using ObveRa.Common.DTO;
using ObveRa.Common.Models;
using ObveRa.Common.Service;
using ObveRa.Common.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace ObveRa.Common.Repository
{
    public class ApiRepository : IApiRepository
    {
        /// <summary>
        /// One client instance carries every request this repository makes.
        /// </summary>
        private readonly HttpClient _httpClient;

        public ApiRepository(HttpClient httpClient)
        {
            _httpClient = httpClient;
            // The three-minute limit applies to every request on this client; a slower reply ends
            // in a TaskCanceledException.
            _httpClient.Timeout = TimeSpan.FromMinutes(3);
        }

        /// <summary>
        /// Accepts a raw token or one that already has the prefix: abc becomes Bearer abc, and
        /// Bearer abc is kept as it is. A null or empty token throws ArgumentException before any
        /// request is sent.
        /// </summary>
        private string FormatAuthorizationHeader(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                throw new ArgumentException("Token cannot be null or empty");
            }

            return token.StartsWith("Bearer ") ? token : $"Bearer {token}";
        }

        /// <summary>
        /// The stored and in-memory tokens are cleared only after a success status. A failed call
        /// throws first and leaves both in place.
        /// </summary>
        public async Task<bool> Logout()
        {
            var request = new HttpRequestMessage(HttpMethod.Post, ConfigurationManager.ApiUrl + "/signout");
            request.Headers.Add("Authorization", FormatAuthorizationHeader(ConfigurationManager.access_token));
            var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();
            var logoutResult = await response.Content.ReadAsStringAsync();
            RegistryService.DeleteToken();
            ConfigurationManager.access_token = null;
            return true;
        }


        /// <summary>
        /// Answers true for a token that is expired or unusable. A token that TokenUtils can read
        /// is judged by its expiry time alone, with no network call; an expiry one minute in the
        /// past gives true. An unreadable token is tried against GET /projects: success gives
        /// false, and any exception, whether a failed send, a timeout or a failure status, is
        /// logged and gives true.
        /// </summary>
        public async Task<bool> CheckIfTokenIsExpired(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return true;
            }

            if (TokenUtils.CanReadToken(token))
            {
                return TokenUtils.GetExpirationTime(token) < DateTime.UtcNow;
            }

            try
            {
                await GetProjectsAsync(token);
                return false;
            }
            catch (Exception ex)
            {
                AppLogger.Instance.AddEx(ex, $"Token validation failed: {ex.Message}");
                return true;
            }
        }

        /// <summary>
        /// A null token falls back to the stored access token; an explicit one lets
        /// CheckIfTokenIsExpired test a token without storing it.
        /// </summary>
        public async Task<List<Project>> GetProjectsAsync(string? token = null)
        {

            var request = new HttpRequestMessage(HttpMethod.Get, ConfigurationManager.ApiUrl + "/projects");
            AppLogger.Instance.AddInformation($"Calling {request.RequestUri}");

            if (token == null)
            {
                token = ConfigurationManager.access_token;
            }

            request.Headers.Add("Authorization", FormatAuthorizationHeader(token));

            var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync();
            // The full reply body goes into the log.
            AppLogger.Instance.AddInformation($"Get Projects Result {content}");

            return JsonConvert.DeserializeObject<List<Project>>(content)!;
        }

        public async Task<List<DaldavelCategory>> GetCategoriesAsync(string projectId)
        {
            // This path uses the plural /projects/, as do the schedule-row, column and
            // masterformat calls, while the product, unlink and update calls use /project/.
            var request = new HttpRequestMessage(HttpMethod.Get, ConfigurationManager.ApiUrl + "/projects/" + projectId + "/categories");
            AppLogger.Instance.AddInformation($"Calling {request.RequestUri}");
            request.Headers.Add("Authorization", FormatAuthorizationHeader(ConfigurationManager.access_token));

            var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<List<DaldavelCategory>>(content)!;
        }

        public async Task<List<Product>?> GetProductsAsync(
            string projectId,
            List<string> categoryIds,
            List<string> productNames,
            List<string> customColumnIds,
            List<string> daldavelFeatureColumnIds,
            List<string> specialColumnIds)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, ConfigurationManager.ApiUrl + "/project/" + projectId + "/schedule-products");
            request.Headers.Add("Authorization", FormatAuthorizationHeader(ConfigurationManager.access_token));
            AppLogger.Instance.AddInformation($"Calling {request.RequestUri}");

            // Null lists are sent as empty arrays, so every key is present in the body. skip is
            // fixed at 0, so each call asks for results from the start.
            var requestBody = new Dictionary<string, object>
            {
                ["categoryIds"] = categoryIds ?? new List<string>(),
                ["productNames"] = productNames ?? new List<string>(),
                ["customColumnIds"] = customColumnIds ?? new List<string>(),
                ["daldavelFeatureColumnIds"] = daldavelFeatureColumnIds ?? new List<string>(),
                ["specialColumnIds"] = specialColumnIds ?? new List<string>(),
                ["skip"] = 0
            };

            var jsonContent = JsonConvert.SerializeObject(requestBody);
            request.Content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

            var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync();
            // Type names in the reply are not used to choose .NET types, and keys starting with $,
            // such as $type, are read as plain properties, which is how ColumnData.TypeName gets
            // filled.
            var settings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.None,
                MetadataPropertyHandling = MetadataPropertyHandling.Ignore
            };
            // Null when the body deserializes to null; otherwise the wrapper DTO's products list,
            // which may itself be null.
            return JsonConvert.DeserializeObject<ProjectListDTO>(content, settings)?.products;
        }

        /// <summary>
        /// Sends no body; it returns true on success and throws on any other status.
        /// </summary>
        public async Task<bool> UnlinkProjectAsync(string projectId)
        {
            var request = new HttpRequestMessage(HttpMethod.Delete, ConfigurationManager.ApiUrl + "/project/" + projectId);
            AppLogger.Instance.AddInformation($"Calling {request.RequestUri}");
            request.Headers.Add("Authorization", FormatAuthorizationHeader(ConfigurationManager.access_token));

            var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();
            return true;
        }

        public async Task<bool> UpdateProjectAsync(string projectId, string revitId, string revitModelName)
        {
            var request = new HttpRequestMessage(HttpMethod.Put, ConfigurationManager.ApiUrl + "/project/" + projectId);
            AppLogger.Instance.AddInformation($"Calling {request.RequestUri}");
            request.Headers.Add("Authorization", FormatAuthorizationHeader(ConfigurationManager.access_token));
            request.Headers.Add("Accept", "*/*");
            var body = new { revitId, revitModelName };
            var jsonContent = JsonConvert.SerializeObject(body);
            request.Content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

            var response = await _httpClient.SendAsync(request);
            // On failure, logs the status and a reduced error code before EnsureSuccessStatusCode
            // throws, so the log records the reason while the caller still gets the exception.
            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync();
                AppLogger.Instance.AddInformation($"Update project failed. ProjectId: {projectId}, Status: {(int)response.StatusCode}, ErrorCode: {SanitizeErrorCode(errorBody)}");
            }
            response.EnsureSuccessStatusCode();
            return true;
        }

        public async Task<bool> UpdateScheduleRowsAsync(string projectId, RowListDTO rowListDTO)
        {
            var request = new HttpRequestMessage(HttpMethod.Put, ConfigurationManager.ApiUrl + "/projects/" + projectId + "/schedule-rows");
            AppLogger.Instance.AddInformation($"Calling {request.RequestUri}");
            request.Headers.Add("Authorization", FormatAuthorizationHeader(ConfigurationManager.access_token));
            request.Headers.Add("Accept", "application/json");
            // The whole RowListDTO becomes the body with Json.NET's default settings.
            var jsonContent = JsonConvert.SerializeObject(rowListDTO);
            request.Content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

            var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();
            return true;
        }

        /// <summary>
        /// GET /projects/{id}/schedule/columns — the project's custom schedule columns.
        /// Also feeds shared-parameter sync.
        /// </summary>
        public async Task<List<ScheduleCustomColumn>?> GetCustomScheduleColumnsAsync(string projectId)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, ConfigurationManager.ApiUrl + "/projects/" + projectId + "/schedule/columns");
            AppLogger.Instance.AddInformation($"Calling {request.RequestUri}");
            request.Headers.Add("Authorization", FormatAuthorizationHeader(ConfigurationManager.access_token));
            request.Headers.Add("Accept", "application/json");

            var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync();
            // Only metadata handling is changed here, so $ keys in column JSON become ordinary
            // properties; TypeNameHandling keeps its default.
            var settings = new JsonSerializerSettings
            {
                MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            };
            return JsonConvert.DeserializeObject<List<ScheduleCustomColumn>>(content, settings);
        }

        public async Task<MasterFormatTreeResponseDTO?> GetMasterFormatTreeAsync(string projectId, MasterFormatTreeRequestDTO requestDto)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, ConfigurationManager.ApiUrl + "/projects/" + projectId + "/masterformat/tree");
            AppLogger.Instance.AddInformation($"Calling {request.RequestUri}");
            request.Headers.Add("Authorization", FormatAuthorizationHeader(ConfigurationManager.access_token));
            request.Headers.Add("Accept", "application/json");

            var jsonContent = JsonConvert.SerializeObject(requestDto);
            request.Content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

            var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync();
            // The raw tree JSON is logged in full before it is deserialized.
            AppLogger.Instance.AddInformation($"GetMasterFormatTree result: {content}");
            return JsonConvert.DeserializeObject<MasterFormatTreeResponseDTO>(content);
        }

        public async Task<VersionCheckResponseDTO> CheckAddinVersionAsync(VersionCheckRequestDTO requestDto, System.Threading.CancellationToken cancellationToken)
        {
            // The request goes out without an Authorization header.
            var request = new HttpRequestMessage(HttpMethod.Post, ConfigurationManager.ApiUrl + "/version-check");
            AppLogger.Instance.AddInformation($"Calling {request.RequestUri}");
            request.Headers.Add("Accept", "application/json");

            var jsonContent = JsonConvert.SerializeObject(requestDto);
            request.Content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

            // The caller's cancellation token is handed to SendAsync.
            var response = await _httpClient.SendAsync(request, cancellationToken);
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<VersionCheckResponseDTO>(content)!;
        }

        public async Task<List<MhSharedParameterDefinition>?> GetMhSharedParametersAsync(string projectId)
        {
            // The column fetch comes first, and any failure in it throws before
            // SharedParametersSyncService maps the columns to shared-parameter definitions.
            var columns = await GetCustomScheduleColumnsAsync(projectId);
            return SharedParametersSyncService.MapScheduleColumnsToDefinitions(columns);
        }

        /// <summary>
        /// Reduces an error body to a short code for the log. It looks for code, then errorCode,
        /// then error.code, keeps letters, digits, underscores and hyphens, and stops at 64 kept
        /// characters. For example, a code of E 42/x yields E42x. An empty body, text that is not
        /// JSON, a missing code, or a code with nothing left to keep all give unknown.
        /// </summary>
        private static string SanitizeErrorCode(string? errorBody)
        {
            if (string.IsNullOrWhiteSpace(errorBody))
            {
                return "unknown";
            }

            try
            {
                var json = JToken.Parse(errorBody);
                // If the found value is an object rather than a string, the cast throws, and the
                // catch below returns unknown.
                var value = (string?)(json["code"] ?? json["errorCode"] ?? json["error"]?["code"]);
                if (string.IsNullOrWhiteSpace(value))
                {
                    return "unknown";
                }

                var builder = new StringBuilder();
                foreach (var ch in value)
                {
                    if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '-')
                    {
                        builder.Append(ch);
                    }

                    if (builder.Length >= 64)
                    {
                        break;
                    }
                }

                return builder.Length > 0 ? builder.ToString() : "unknown";
            }
            catch
            {
                return "unknown";
            }
        }
    }
}
