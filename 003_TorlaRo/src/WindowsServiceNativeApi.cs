using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TorlaRo;

/// <summary>
/// Queries, stops and starts services by name through the service control manager. Every failure
/// of the control manager surfaces as a Win32Exception carrying its error code; a wait that runs
/// past its timeout throws TimeoutException. The control manager is part of the Windows host: off
/// Windows its stand-in answers (StandInServiceControlManager).
/// </summary>
internal static class WindowsServiceNativeApi
{
    private const uint ScManagerConnect = 0x0001;
    private const uint ServiceQueryConfig = 0x0001;
    private const uint ServiceQueryStatus = 0x0004;
    private const uint ServiceStart = 0x0010;
    private const uint ServiceStop = 0x0020;
    private const uint ServiceControlStop = 0x00000001;
    private const uint ServiceAcceptStop = 0x00000001;
    /// <summary>
    /// Info level passed to QueryServiceConfig2W for the launch-protection setting.
    /// </summary>
    private const uint ServiceConfigLaunchProtected = 12;
    private const uint ScStatusProcessInfo = 0;
    private const uint ServiceStopped = 0x00000001;
    private const uint ServiceStartPending = 0x00000002;
    private const uint ServiceStopPending = 0x00000003;
    private const uint ServiceRunning = 0x00000004;
    /// <summary>
    /// Error codes compared against Marshal.GetLastWin32Error after a failed call.
    /// </summary>
    private const int ErrorInsufficientBuffer = 122;
    private const int ErrorServiceAlreadyRunning = 1056;
    private const int ErrorServiceNotActive = 1062;

    public static WindowsServiceConfiguration QueryConfiguration(string serviceName)
    {
        if (!OperatingSystem.IsWindows())
        {
            return StandInServiceControlManager.QueryConfiguration(serviceName);
        }

        using var service = OpenService(serviceName, ServiceQueryConfig);
        // The first call only reports the buffer size the configuration and its strings need.
        if (QueryServiceConfigW(service, IntPtr.Zero, 0, out var needed) ||
            Marshal.GetLastWin32Error() != ErrorInsufficientBuffer)
        {
            throw new Win32Exception();
        }

        // The buffer holds the structure and the strings it points into, so those strings are
        // readable only until it is freed.
        var buffer = Marshal.AllocHGlobal((int)needed);
        try
        {
            if (!QueryServiceConfigW(service, buffer, needed, out _))
            {
                throw new Win32Exception();
            }

            var configuration = Marshal.PtrToStructure<QueryServiceConfigNative>(buffer);
            // SERVICE_LAUNCH_PROTECTED_INFO holds a single DWORD; any value but
            // SERVICE_LAUNCH_PROTECTED_NONE (0) means a protected launch.
            if (!QueryServiceConfig2W(
                    service,
                    ServiceConfigLaunchProtected,
                    out var launchProtected,
                    sizeof(uint),
                    out _))
            {
                throw new Win32Exception();
            }

            // The strings are copied out here, before finally frees the buffer; a null pointer
            // gives an empty string.
            return new WindowsServiceConfiguration(
                configuration.ServiceType,
                configuration.StartType,
                Marshal.PtrToStringUni(configuration.ServiceStartName) ?? string.Empty,
                Marshal.PtrToStringUni(configuration.BinaryPathName) ?? string.Empty,
                launchProtected != 0);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    public static WindowsServiceState QueryState(string serviceName)
    {
        if (!OperatingSystem.IsWindows())
        {
            return StandInServiceControlManager.QueryState(serviceName);
        }

        using var service = OpenService(serviceName, ServiceQueryStatus);
        var status = QueryStatus(service);
        // Any state but stopped, including start and stop pending, counts as running.
        return new WindowsServiceState(
            status.CurrentState != ServiceStopped,
            (status.ControlsAccepted & ServiceAcceptStop) != 0);
    }

    /// <summary>
    /// Returns once the service is stopped; a service already stopped or stopping is not sent
    /// another stop control.
    /// </summary>
    public static void Stop(string serviceName, TimeSpan timeout)
    {
        if (!OperatingSystem.IsWindows())
        {
            StandInServiceControlManager.Stop(serviceName, timeout);
            return;
        }

        // Started before the handle is opened, so one timeout covers the whole call.
        var elapsed = Stopwatch.StartNew();
        using var service = OpenService(serviceName, ServiceStop | ServiceQueryStatus);
        var state = QueryStatus(service).CurrentState;
        // The stop control is sent only if the service is neither stopped nor stopping. "Not
        // active" means it stopped in between and is not an error.
        if (state is not ServiceStopped and not ServiceStopPending &&
            !ControlService(service, ServiceControlStop, out _) &&
            Marshal.GetLastWin32Error() != ErrorServiceNotActive)
        {
            throw new Win32Exception();
        }

        // A service already stopped passes on the first poll.
        WaitForState(service, ServiceStopped, timeout, elapsed);
    }

    /// <summary>
    /// Returns once the service is running. A service that is already running or starting is
    /// accepted as it is, so a repeated start is harmless; one that is stopping is first let stop.
    /// </summary>
    public static void Start(string serviceName, TimeSpan timeout)
    {
        if (!OperatingSystem.IsWindows())
        {
            StandInServiceControlManager.Start(serviceName, timeout);
            return;
        }

        var elapsed = Stopwatch.StartNew();
        using var service = OpenService(serviceName, ServiceStart | ServiceQueryStatus);
        var state = QueryStatus(service).CurrentState;
        // A stopping service cannot be started; the wait uses the same stopwatch, so it spends the
        // shared timeout.
        if (state == ServiceStopPending)
        {
            WaitForState(service, ServiceStopped, timeout, elapsed);
            state = ServiceStopped;
        }

        // "Already running" covers a start by someone else between the query and this call.
        if (state == ServiceStopped &&
            !StartServiceW(service, 0, IntPtr.Zero) &&
            Marshal.GetLastWin32Error() != ErrorServiceAlreadyRunning)
        {
            throw new Win32Exception();
        }

        WaitForState(service, ServiceRunning, timeout, elapsed);
    }

    private static SafeServiceHandle OpenService(string serviceName, uint access)
    {
        // The manager handle is only needed to open the service and is closed on return.
        using var manager = OpenSCManagerW(null, null, ScManagerConnect);
        if (manager.IsInvalid)
        {
            throw new Win32Exception();
        }

        var service = OpenServiceW(manager, serviceName, access);
        if (service.IsInvalid)
        {
            // The error is captured before Dispose, because closing the handle may overwrite the
            // last Win32 error.
            var error = new Win32Exception();
            service.Dispose();
            throw error;
        }

        // The caller owns the returned handle and must dispose it.
        return service;
    }

    private static ServiceStatusProcess QueryStatus(SafeServiceHandle service)
    {
        if (!QueryServiceStatusEx(
                service,
                ScStatusProcessInfo,
                out var status,
                (uint)Marshal.SizeOf<ServiceStatusProcess>(),
                out _))
        {
            throw new Win32Exception();
        }

        return status;
    }

    private static void WaitForState(
        SafeServiceHandle service,
        uint desiredState,
        TimeSpan timeout,
        Stopwatch elapsed)
    {
        while (true)
        {
            var status = QueryStatus(service);
            if (status.CurrentState == desiredState)
            {
                return;
            }

            // A service that falls back to stopped while it should be starting has failed to
            // start; waiting longer would only hide its exit code.
            if (desiredState == ServiceRunning && status.CurrentState == ServiceStopped)
            {
                // The service's own Win32 exit code becomes the exception's error code.
                throw new Win32Exception(
                    (int)status.Win32ExitCode,
                    "The service stopped before it reached the running state.");
            }

            // The state is checked before the timeout, so a state reached late still succeeds; a
            // zero timeout still polls once.
            if (elapsed.Elapsed >= timeout)
            {
                throw new TimeoutException("The service did not reach the requested state in time.");
            }

            // The service's own wait hint paces the polling, kept between 100 ms and 1 s.
            Thread.Sleep((int)Math.Clamp(status.WaitHint / 10, 100, 1000));
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct QueryServiceConfigNative
    {
        public uint ServiceType;
        public uint StartType;
        public uint ErrorControl;
        public IntPtr BinaryPathName;
        public IntPtr LoadOrderGroup;
        public uint TagId;
        public IntPtr Dependencies;
        public IntPtr ServiceStartName;
        public IntPtr DisplayName;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatus
    {
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatusProcess
    {
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
        public uint ProcessId;
        public uint ServiceFlags;
    }

    /// <summary>
    /// A handle of 0 or -1 is invalid; a valid one is closed with CloseServiceHandle.
    /// </summary>
    private sealed class SafeServiceHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// The interop marshaller needs a parameterless constructor to create the handle for the
        /// DllImport return values.
        /// </summary>
        public SafeServiceHandle()
            : base(ownsHandle: true)
        {
        }

        protected override bool ReleaseHandle() => CloseServiceHandle(handle);
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
    private static extern SafeServiceHandle OpenSCManagerW(string? machineName, string? databaseName, uint desiredAccess);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
    private static extern SafeServiceHandle OpenServiceW(SafeServiceHandle manager, string serviceName, uint desiredAccess);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryServiceConfigW(SafeServiceHandle service, IntPtr configuration, uint bufferSize, out uint bytesNeeded);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryServiceConfig2W(SafeServiceHandle service, uint infoLevel, out uint buffer, uint bufferSize, out uint bytesNeeded);

    [DllImport("advapi32.dll", SetLastError = true, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryServiceStatusEx(SafeServiceHandle service, uint infoLevel, out ServiceStatusProcess status, uint bufferSize, out uint bytesNeeded);

    [DllImport("advapi32.dll", SetLastError = true, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ControlService(SafeServiceHandle service, uint control, out ServiceStatus status);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool StartServiceW(SafeServiceHandle service, uint argumentCount, IntPtr arguments);

    [DllImport("advapi32.dll", SetLastError = true, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseServiceHandle(IntPtr handle);
}
