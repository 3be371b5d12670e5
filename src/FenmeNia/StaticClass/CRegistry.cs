/*
 * Keeps the tool's results under HKEY_LOCAL_MACHINE\SOFTWARE\PELRAVEL\Update Tool; every KeyPath is
 * a subkey path below that key, and "" is the key itself.
 */
using Microsoft.Win32;

namespace StaticClass
{
    public static class CRegistry
    {
        const string BaseKey = @"SOFTWARE\PELRAVEL\Update Tool";

        private static string FullPath(string KeyPath)
        {
            return string.IsNullOrEmpty(KeyPath) ? BaseKey : BaseKey + @"\" + KeyPath;
        }

        public static bool IsKeyExist(string KeyPath)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(FullPath(KeyPath)))
            {
                return key != null;
            }
        }

        /// <summary>
        /// Removes every value and subkey of the key; the key itself stays.
        /// </summary>
        public static void DeleteAllKey(string KeyPath)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(FullPath(KeyPath), true))
            {
                if (key == null)
                {
                    return;
                }
                foreach (string name in key.GetValueNames())
                {
                    key.DeleteValue(name);
                }
                foreach (string name in key.GetSubKeyNames())
                {
                    key.DeleteSubKeyTree(name);
                }
            }
        }

        public static bool SetKeyValue(string KeyPath, string KeyName, object KeyValue, RegistryValueKind Kind)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(FullPath(KeyPath)))
                {
                    key.SetValue(KeyName, KeyValue, Kind);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The value as a string, or "" when the key or the value is absent.
        /// </summary>
        public static string GetKeyValue(string KeyPath, string KeyName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(FullPath(KeyPath)))
            {
                return key?.GetValue(KeyName)?.ToString() ?? "";
            }
        }
    }
}
