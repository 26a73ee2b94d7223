using Microsoft.Win32;

namespace RalriNex
{
    public static class Helpers
    {
        /// <summary>
        /// The value name under HKEY_LOCAL_MACHINE\keypath as text, "" when it is missing.
        /// </summary>
        public static string pullRegKey(string keypath, string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keypath))
            {
                if (key == null || key.GetValue(name) == null)
                {
                    return string.Empty;
                }
                return key.GetValue(name).ToString();
            }
        }
    }
}
