using System.IO;

namespace ObveRa.Common.Utils
{
    public static class DirectoryUtils
    {
        public static void CreateDirectoryIfNotExists(string path)
        {
            Directory.CreateDirectory(path);
        }

        /// <summary>Deletes the files directly in the folder (e.g. an earlier downloaded installer).</summary>
        public static void DeleteFilesInDirectoyy(string path)
        {
            foreach (string file in Directory.GetFiles(path))
                File.Delete(file);
        }
    }
}
