using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ObveRa.Common.Utils;

namespace ObveRa.Common.Forms.Controllers
{
    /// <summary>
    /// Files an error report as a task in the team's ClickUp list. The API address, list and
    /// token are the Daldavel.config keys ClickUpBaseURL, ClickUpListId and ClickUpToken.
    /// </summary>
    public static class ClickUpFormSender
    {
        private static readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>True when ClickUp created the task; any refusal or failure gives false.</summary>
        public static async Task<bool> CreateClickUpTask(string email, string title, string description, string errorText)
        {
            try
            {
                string baseUrl = (SettingsConfig.GetValue("ClickUpBaseURL") ?? "https://api.clickup.com/api/v2").TrimEnd('/');
                string listId = SettingsConfig.GetValue("ClickUpListId");
                var task = new
                {
                    name = title,
                    description = $"Reported by: {email}\n\n{description}\n\nError:\n{errorText}"
                };

                var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/list/{listId}/task");
                request.Headers.TryAddWithoutValidation("Authorization", SettingsConfig.GetValue("ClickUpToken") ?? string.Empty);
                request.Content = new StringContent(JsonConvert.SerializeObject(task), Encoding.UTF8, "application/json");

                using var response = await httpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                    AppLogger.Instance.AddInformation($"Error report refused: {(int)response.StatusCode}");
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                AppLogger.Instance.AddEx(ex, "Error report");
                return false;
            }
        }
    }
}
