/*
 * Reads values under HKEY_LOCAL_MACHINE.
 */
using Microsoft.Win32;

namespace MailMigrator.Utils
{
    public static class RegistryUtils
    {
        /// <summary>
        /// Returns the value as a string, or null when the key or the value is missing; the name ""
        /// reads the key's default value.
        /// </summary>
        public static string GetRegistryValue(string keyPath, string valueName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                object value = key == null ? null : key.GetValue(valueName);
                return value == null ? null : value.ToString();
            }
        }
    }
}
