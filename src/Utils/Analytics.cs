namespace ObveRa.Common.Utils
{
    /// <summary>Records usage events in the add-in's log; no analytics service is called.</summary>
    public static class Analytics
    {
        public static void Send(string eventName, string detail)
        {
            AppLogger.Instance.AddInformation($"Analytics: {eventName} - {detail}");
        }
    }
}
