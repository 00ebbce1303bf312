/*
 * Reads, writes and deletes string values under one current-user registry subkey named after
 * SJGlobals.AppName. Each call opens and disposes its own key handle.
 */
using Microsoft.Win32;
using DORDETEC.Config;

namespace DORDETEC.Main
{
    /// <summary>
    /// Values under HKEY_CURRENT_USER\Software\SJ (CipherTools' "Stamp").
    /// </summary>
    public class RegistryTools
    {
        private const string SubKey = "Software\\" + SJGlobals.AppName;

        public string Read(string keyName)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SubKey))
            {
                // Returns null when the subkey is missing or the value is not a string.
                return key == null ? null : key.GetValue(keyName) as string;
            }
        }

        public void Write(string keyName, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SubKey))
            {
                key.SetValue(keyName, value);
            }
        }

        public void DeleteKey(string keyName)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SubKey, true))
            {
                // Removes a single value, not the key. A missing subkey or value is ignored.
                if (key != null)
                    key.DeleteValue(keyName, false);
            }
        }

        public string GetNullTerminatedStr(string s)
        {
            // For example, "ab" becomes "ab" followed by one NUL character.
            return s + "\0";
        }
    }
}
