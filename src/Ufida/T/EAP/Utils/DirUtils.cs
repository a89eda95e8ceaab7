using System.IO;

namespace Ufida.T.EAP.Utils
{
    public static class DirUtils
    {
        /// <summary>
        /// Copies the folder with its subfolders into destDir, overwriting files of the same
        /// name; a source folder that does not exist copies nothing.
        /// </summary>
        public static void CopyDirectory(string sourceDir, string destDir)
        {
            if (!Directory.Exists(sourceDir))
                return;
            Directory.CreateDirectory(destDir);
            foreach (string file in Directory.GetFiles(sourceDir))
                File.Copy(file, Path.Combine(destDir, Path.GetFileName(file)), true);
            foreach (string dir in Directory.GetDirectories(sourceDir))
                CopyDirectory(dir, Path.Combine(destDir, Path.GetFileName(dir)));
        }
    }
}
