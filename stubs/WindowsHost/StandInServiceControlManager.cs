// Stand-in for the Windows service control manager as the ElrolixAgent service's native API sees
// it, used only off Windows: services.json in the current folder maps a service name to its
// configuration and running state. No ElrolixAgent entry means the service is not installed; Stop
// and Start change the recorded state and save it; repeating either is harmless, and either one on
// a service that is not installed fails as the control manager does (error 1060).
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace TorlaRo;

internal sealed class StandInServiceControlManager : IElrolixAgentServiceNativeApi
{
    private const string ServiceName = "ElrolixAgent";
    private const int ErrorServiceDoesNotExist = 1060;

    public bool TryQuery(
        [NotNullWhen(true)] out WindowsServiceConfiguration? configuration,
        [NotNullWhen(true)] out WindowsServiceState? state)
    {
        if (!Load().TryGetValue(ServiceName, out var service))
        {
            configuration = null;
            state = null;
            return false;
        }

        configuration = new WindowsServiceConfiguration(
            service.ServiceType,
            service.StartType,
            service.AccountName,
            service.BinaryPath,
            service.LaunchProtected);
        state = new WindowsServiceState(service.IsRunning, CanStop: service.IsRunning);
        return true;
    }

    public void Stop(TimeSpan timeout) => SetRunning(false);

    public void Start(TimeSpan timeout) => SetRunning(true);

    private static void SetRunning(bool running)
    {
        var services = Load();
        if (!services.TryGetValue(ServiceName, out var service))
        {
            throw new Win32Exception(ErrorServiceDoesNotExist, "The ElrolixAgent service is not installed.");
        }

        services[ServiceName] = service with { IsRunning = running };
        StandInWindowsHost.Save(StandInWindowsHost.ServicesPath, services);
    }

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
