/*
 * Packs folder paths into the dump's form, their levels joined by the marker "<?FolderDelimiter?>",
 * and unpacks them with the delimiter a server uses. Packing a packed name changes nothing.
 */
using System.IO;

namespace MailMigrator.Core.Entities.Utils
{
    public static class MailMessageFolderUtils
    {
        private const string Marker = "<?FolderDelimiter?>";

        /// <summary>
        /// Packs a path joined with backslashes or with the platform's path separators.
        /// </summary>
        public static string Pack(string folder)
        {
            if (folder == null)
            {
                return null;
            }
            folder = Pack(folder, "\\");
            folder = Pack(folder, Path.DirectorySeparatorChar.ToString());
            return Pack(folder, Path.AltDirectorySeparatorChar.ToString());
        }

        public static string Pack(string folder, string delimiter)
        {
            if (folder == null || string.IsNullOrEmpty(delimiter))
            {
                return folder;
            }
            return folder.Replace(delimiter, Marker);
        }

        public static string Unpack(string folder)
        {
            return Unpack(folder, Path.DirectorySeparatorChar.ToString());
        }

        public static string Unpack(string folder, string delimiter)
        {
            if (folder == null)
            {
                return null;
            }
            return folder.Replace(Marker, delimiter ?? "");
        }
    }
}
