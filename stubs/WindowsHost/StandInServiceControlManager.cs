// Stand-in for the Windows service control manager, used only off Windows: services.json in the
// current folder maps a service name to its configuration and running state. It answers the
// ElrolixAgent service's native API and, by name, WindowsServiceNativeApi for any service. A name
// missing there is a service that is not installed; Stop and Start change the recorded state and
// save it; repeating either is harmless, and any call on a service that is not installed fails as
// the control manager does (error 1060).
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace TorlaRo;

internal sealed class StandInServiceControlManager : IElrolixAgentServiceNativeApi
{
    private const string AgentServiceName = "ElrolixAgent";
    private const int ErrorServiceDoesNotExist = 1060;

    public bool TryQuery(
        [NotNullWhen(true)] out WindowsServiceConfiguration? configuration,
        [NotNullWhen(true)] out WindowsServiceState? state)
    {
        if (!Load().ContainsKey(AgentServiceName))
        {
            configuration = null;
            state = null;
            return false;
        }

        configuration = QueryConfiguration(AgentServiceName);
        state = QueryState(AgentServiceName);
        return true;
    }

    public void Stop(TimeSpan timeout) => Stop(AgentServiceName, timeout);

    public void Start(TimeSpan timeout) => Start(AgentServiceName, timeout);

    public static WindowsServiceConfiguration QueryConfiguration(string serviceName)
    {
        var service = Find(Load(), serviceName);
        return new WindowsServiceConfiguration(
            service.ServiceType,
            service.StartType,
            service.AccountName,
            service.BinaryPath,
            service.LaunchProtected);
    }

    public static WindowsServiceState QueryState(string serviceName)
    {
        var service = Find(Load(), serviceName);
        return new WindowsServiceState(service.IsRunning, CanStop: service.IsRunning);
    }

    public static void Stop(string serviceName, TimeSpan timeout) => SetRunning(serviceName, false);

    public static void Start(string serviceName, TimeSpan timeout) => SetRunning(serviceName, true);

    private static void SetRunning(string serviceName, bool running)
    {
        var services = Load();
        services[serviceName] = Find(services, serviceName) with { IsRunning = running };
        StandInWindowsHost.Save(StandInWindowsHost.ServicesPath, services);
    }

    private static ServiceEntry Find(Dictionary<string, ServiceEntry> services, string serviceName) =>
        services.TryGetValue(serviceName, out var service)
            ? service
            : throw new Win32Exception(ErrorServiceDoesNotExist, $"The {serviceName} service is not installed.");

    /// <summary>
    /// Service names match case-insensitively, as the service control manager matches them.
    /// </summary>
    private static Dictionary<string, ServiceEntry> Load() =>
        new(
            StandInWindowsHost.Load<Dictionary<string, ServiceEntry>>(StandInWindowsHost.ServicesPath),
            StringComparer.OrdinalIgnoreCase);

    private sealed record ServiceEntry(
        uint ServiceType,
        uint StartType,
        string AccountName,
        string BinaryPath,
        bool LaunchProtected,
        bool IsRunning);
}
