/*
 * Appends INFO and ERROR lines, each prefixed with a local 24-hour timestamp and the level, to a
 * log file in the settings folder through the shared Instance. A lock keeps appends from different
 * threads apart, and any exception while writing is swallowed.
 */
using System;
using System.IO;

namespace ObveRa.Common
{
    /// <summary>Appends timestamped lines to ObveRa.log in the add-in's settings folder.</summary>
    public class AppLogger
    {
        public static AppLogger Instance { get; } = new AppLogger();
        private readonly object _locker = new object();

        public string FilePath => Path.Combine(ConfigurationManager.Location, "ObveRa.log");

        public void AddInformation(string message) => Write("INFO", message);

        public void AddEx(Exception ex, string message) => Write("ERROR", $"{message}: {ex}");

        private void Write(string level, string message)
        {
            try
            {
                lock (_locker)
                {
                    // Recreated on every write so logging works even before anything else has made
                    // the folder.
                    Directory.CreateDirectory(ConfigurationManager.Location);
                    File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}{Environment.NewLine}");
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
