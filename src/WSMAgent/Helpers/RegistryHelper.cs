/*
 * Reads one string value from HKEY_LOCAL_MACHINE and turns any failure into an empty string.
 */
using Microsoft.Win32;

namespace WSMAgent.Helpers
{
    public static class RegistryHelper
    {
        public static string HKLM_GetString(string path, string key)
        {
            try
            {
                using (var rk = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (rk == null) return string.Empty;
                    // A value that is not a string throws on the cast and is caught below, which
                    // gives empty instead of null.
                    return (string)rk.GetValue(key); // returns null if missing
                }
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
