/*
 * Reads ini files as the Windows profile functions do: section and key names match in any case,
 * values are trimmed and lose one pair of enclosing quotes, and the first matching key wins.
 */
using System;
using System.IO;

namespace MailMigrator.Utils
{
    public static class IniFile
    {
        /// <summary>
        /// Returns defaultValue when the file, the section or the key is missing.
        /// </summary>
        public static string GetStringFromIniFile(string section, string key, string defaultValue, string path)
        {
            if (!File.Exists(path))
            {
                return defaultValue;
            }
            bool inSection = false;
            foreach (string fileLine in File.ReadAllLines(path))
            {
                string line = fileLine.Trim();
                int pos = line.IndexOf('=');
                if (line.StartsWith("[") && line.IndexOf(']') > 0)
                {
                    inSection = string.Equals(line.Substring(1, line.IndexOf(']') - 1).Trim(), section, StringComparison.OrdinalIgnoreCase);
                }
                else if (inSection && pos > 0 && string.Equals(line.Substring(0, pos).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    string value = line.Substring(pos + 1).Trim();
                    if (value.Length > 1 && (value[0] == '"' || value[0] == '\'') && value[value.Length - 1] == value[0])
                    {
                        value = value.Substring(1, value.Length - 2);
                    }
                    return value;
                }
            }
            return defaultValue;
        }
    }
}
