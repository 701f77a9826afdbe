/*
 * Sampling settings that mean no sampling: method None, no overrides, no JSON settings (null),
 * described as sampling all traces.
 */
using System.Collections.Generic;

namespace Mindscape.Elrolix.Agent.Common.Model;

public class NoSamplingSettings : ISamplingSettings
{
    public DataSamplingMethod SamplingMethod => DataSamplingMethod.None;

    public IList<ISamplingOverride> Overrides => [];

    public string GetJsonSettings()
    {
        return null;
    }

    public string Description => "Sample all traces";
}
