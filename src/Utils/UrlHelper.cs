/*
 * Asks the Windows shell to open a URL with its default handler. On other systems, and whenever
 * starting fails, the exception is swallowed and the call returns without any sign of failure.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ObveRa.Common.Utils
{
    public static class UrlHelper
    {
        public static void OpenUrl(string url)
        {
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                }
                else
                {
                    throw new NotSupportedException("Unsupported OS");
                }
            }
            catch (Exception)
            {
            }            
        }
    }
}
