using Mindscape.Elrolix.Agent.Common.Model;

namespace Mindscape.Elrolix.Agent.Common.Providers
{
    /// <summary>
    /// An object that provides access to sampling settings.
    /// </summary>
    public interface ISamplingSettingsProvider
    {
        /// <summary>
        /// Gets the settings method.
        /// </summary>
        DataSamplingMethod SamplingMethod { get; }

        /// <summary>
        /// Gets a value for the given sampling setting field.
        /// </summary>
        /// <typeparam name="T">The type of value requested.</typeparam>
        /// <param name="settingName">The sampling setting to retrieve the value for.</param>
        /// <returns>The found setting or null.</returns>
        T? GetSamplingSetting<T>(SamplingSettingName settingName) where T : struct;
    }
}
