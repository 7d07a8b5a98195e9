using Microsoft.Win32;

namespace Utility
{
    /// <summary>
    /// Values under full key paths such as HKEY_LOCAL_MACHINE\SOFTWARE\WelreRel\FAP.
    /// </summary>
    public static class RegistryAPI
    {
        /// <summary>
        /// Null when the key or the value is absent.
        /// </summary>
        public static object Read(string fullKeyPath, string valueName)
        {
            return Registry.GetValue(fullKeyPath, valueName, null);
        }

        public static void Write(string fullKeyPath, string valueName, object value)
        {
            Registry.SetValue(fullKeyPath, valueName, value);
        }
    }
}
