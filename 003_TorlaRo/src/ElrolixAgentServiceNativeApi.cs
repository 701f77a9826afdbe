using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace TorlaRo;

/// <summary>
/// The service control manager as the agent service engine sees it: the fixed ElrolixAgent
/// service, queried, stopped and started through WindowsServiceNativeApi.
/// </summary>
internal sealed class ElrolixAgentServiceNativeApi : IElrolixAgentServiceNativeApi
{
    private const string ServiceName = "ElrolixAgent";
    private const int ErrorServiceDoesNotExist = 1060;

    /// <summary>
    /// Returns false only when the service is not installed; any other control-manager failure
    /// throws, so an unreadable service is never mistaken for an absent one.
    /// </summary>
    public bool TryQuery(
        [NotNullWhen(true)] out WindowsServiceConfiguration? configuration,
        [NotNullWhen(true)] out WindowsServiceState? state)
    {
        try
        {
            configuration = WindowsServiceNativeApi.QueryConfiguration(ServiceName);
            state = WindowsServiceNativeApi.QueryState(ServiceName);
            return true;
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == ErrorServiceDoesNotExist)
        {
            configuration = null;
            state = null;
            return false;
        }
    }

    public void Stop(TimeSpan timeout) => WindowsServiceNativeApi.Stop(ServiceName, timeout);

    public void Start(TimeSpan timeout) => WindowsServiceNativeApi.Start(ServiceName, timeout);
}
