using Microsoft.Win32;

namespace BravoTro.MigrationAssistant.Helpers
{
    /// <summary>
    /// One pending change: write NewValue under ValueName in key.
    /// </summary>
    public class RegistryEntry
    {
        //The registry key that contains the value
        public RegistryKey key;

        //The name of the value that we want to change
        public string ValueName;

        //The new value
        public object NewValue;
    }
}
