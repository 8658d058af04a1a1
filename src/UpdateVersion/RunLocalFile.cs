/*
 * Opens an existing local file through UrlHelper.OpenUrl; a missing path does nothing.
 */
using System.IO;

namespace ObveRa.Common.UpdateVersion
{
    public static class RunLocalFile
    {
        public static void Action(string pathFile)
        {
            if (File.Exists(pathFile))
                Utils.UrlHelper.OpenUrl(pathFile);
        }
    }
}
