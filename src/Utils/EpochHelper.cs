using System;

namespace ObveRa.Common.Utils
{
    /// <summary>Keeps the time of the model's last successful sync in the document and words it as elapsed time.</summary>
    public static class EpochHelper
    {
        private const string LastSyncKey = "LastSyncEpoch";

        public static void SaveCurrentEpoch()
        {
            Startup.ProjectExtensibleStorage.SaveVariableToDocument(LastSyncKey, DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());
        }

        public static string GetElapsedSinceEpoch()
        {
            if (!long.TryParse(Startup.ProjectExtensibleStorage.RetrieveVariableFromDocument(LastSyncKey), out long epoch))
                return "Never synced";

            TimeSpan elapsed = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(epoch);
            if (elapsed.TotalMinutes < 1) return "Last sync: just now";
            if (elapsed.TotalHours < 1) return $"Last sync: {(int)elapsed.TotalMinutes} min ago";
            if (elapsed.TotalDays < 1) return $"Last sync: {(int)elapsed.TotalHours} h ago";
            return $"Last sync: {(int)elapsed.TotalDays} days ago";
        }
    }
}
