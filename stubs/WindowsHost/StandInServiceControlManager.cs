// Stand-in for the Windows service control manager, used only off Windows: services.json in the
// current folder maps a service name to its configuration and running state, and
// WindowsServiceNativeApi answers from it for any service. A name missing there is a service that
// is not installed; Stop and Start change the recorded state and save it; repeating either is
// harmless, and any call on a service that is not installed fails as the control manager does
// (error 1060).
using System.ComponentModel;

namespace TorlaRo;

internal static class StandInServiceControlManager
{
    private const int ErrorServiceDoesNotExist = 1060;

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
