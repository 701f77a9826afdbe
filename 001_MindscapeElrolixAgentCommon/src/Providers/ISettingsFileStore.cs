namespace Mindscape.Elrolix.Agent.Common.Providers
{
    /// <summary>
    /// Object representing file operations for loading and saving settings.
    /// </summary>
    public interface ISettingsFileStore
    {
        /// <summary>
        /// Determines if a file exists.
        /// </summary>
        /// <param name="fileName">The relative or absolute path to the file to check.</param>
        /// <returns>True if the file exists. False if the file doesn't exist.</returns>
        bool FileExists(string fileName);
        
        /// <summary>
        /// Load the file from the given path.
        /// </summary>
        /// <param name="fileName">The relative or absolute path to the file to load.</param>
        /// <returns><see langword="null"/> if the file wasn't found. Otherwise the file contents is returned.</returns>
        string? LoadFile(string fileName);
        
        /// <summary>
        /// Saves a file at the specific path.
        /// </summary>
        /// <param name="fileName">The file path to save the file contents to. This may be an absolute path or a file name.</param>
        /// <param name="fileContent">The contents to save to the file path.</param>
        void SaveFile(string fileName, string fileContent);
    }
}
