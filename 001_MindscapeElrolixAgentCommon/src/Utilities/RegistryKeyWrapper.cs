/*
 * Forwards value reads, writes and deletes to one RegistryKey, so RegistryHelper can work through
 * IRegistryKeyWrapper. It never disposes the key, and DeleteValue passes false so that a missing
 * value does not throw.
 */
using Microsoft.Win32;
using System.Runtime.Versioning;

namespace Mindscape.Elrolix.Agent.Common.Utilities
{
    [SupportedOSPlatform("windows")]
    public class RegistryKeyWrapper : IRegistryKeyWrapper
    {
        private readonly RegistryKey _registryKey;

        public RegistryKeyWrapper(RegistryKey registryKey)
        {
            _registryKey = registryKey;
        }

        public object GetValue(string name, object defaultValue)
        {
            return _registryKey.GetValue(name, defaultValue);
        }

        public void SetValue(string name, object value)
        {
            _registryKey.SetValue(name, value);
        }

        public void DeleteValue(string name)
        {
            _registryKey.DeleteValue(name, false);
        }
    }
}
