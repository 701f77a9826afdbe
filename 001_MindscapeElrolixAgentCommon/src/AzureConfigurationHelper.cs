using System;

namespace Mindscape.Elrolix.Agent.Common
{
    public static class AzureConfigurationHelper
    {
        /// <summary>
        /// Azure Compute Units of this instance, counted as 100 per processor (the ACU baseline of
        /// one standard core).
        /// </summary>
        public static int DetermineInstanceACU()
        {
            return Environment.ProcessorCount * 100;
        }
    }
}
