using Microsoft.Win32;

namespace Mindscape.Elrolix.Agent.Common.Utilities
{
    /// <summary>
    /// Provides access to the registry.
    /// </summary>
    public interface IRegistryHelper
    {
        /// <summary>
        /// Opens the registry key for the given path.
        /// </summary>
        RegistryKey GetRegistryKey(string keyPath);

        /// <summary>
        /// Gets the value for the given value name.
        /// </summary>
        /// <param name="keyPath">The path to the registry key.</param>
        /// <param name="valueName">The name of the registry value.</param>
        /// <returns>The value, or <see langword="null"/> if the value was not found.</returns>
        object? GetRegistryValue(string keyPath, string valueName);

        // - Using Environment Variables

        /// <summary>
        /// Gets the environment variables set on the key wrapped by <paramref name="key"/>.
        /// </summary>
        /// <param name="key">The registry key to get environment variables from. Must be a key that has been opened before calling this method.</param>    
        Dictionary<string, string> GetEnvironmentVariables(IRegistryKeyWrapper key);

        /// <summary>
        /// Updates the environment variable values on the key wrapped by <paramref name="key"/>.
        /// </summary>
        /// <param name="key">The registry key to set environment variables on. Must be a key that has been opened before calling this method.</param>
        void UpdateEnvironmentVariables(IRegistryKeyWrapper key, Dictionary<string, string> environmentVariables);
    }
}
