namespace Mindscape.Elrolix.Agent.Common.Utilities
{
    /// <summary>
    /// Wraps the same get, set and delete operations as a registry key. IRegistryHelper reads and
    /// writes environment variables through this type, so those methods can run against a
    /// substitute key. The key must already be open before it is passed in.
    /// </summary>
    public interface IRegistryKeyWrapper
    {
        /// <summary>
        /// Retrieves the value associated with the specified name.
        /// </summary>
        /// <param name="name">The name of the value to retrieve.</param>
        /// <param name="defaultValue">Return value if the registry key does not exist.</param>
        /// <returns>The value associated with name, or defaultValue if name is not found.</returns>
        object? GetValue(string name, object? defaultValue);
        
        /// <summary>
        /// Sets the value of a name/value pair in the registry key.
        /// </summary>
        /// <param name="name">The name of the value to store.</param>
        /// <param name="value">The data to be stored.</param>
        void SetValue(string name, object? value);
        
        /// <summary>
        /// Removes the specified value from the registry key.
        /// </summary>
        /// <param name="name">The name of the value to delete.</param>
        void DeleteValue(string name);
    }
}
