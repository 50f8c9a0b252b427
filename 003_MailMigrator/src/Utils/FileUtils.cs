/*
 * File system helpers.
 */
using System.IO;

namespace MailMigrator.Utils
{
    public static class FileUtils
    {
        /// <summary>
        /// Deletes every file called fileName in root and all its subfolders; the first failure
        /// throws and leaves the rest.
        /// </summary>
        public static void DeleteAllFileEntiresFromTree(string root, string fileName)
        {
            foreach (string file in Directory.GetFiles(root, fileName, SearchOption.AllDirectories))
            {
                File.Delete(file);
            }
        }
    }
}
