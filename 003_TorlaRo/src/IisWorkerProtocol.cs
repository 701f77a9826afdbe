using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace TorlaRo;

/// <summary>
/// Runs IIS transitions in a worker process: the helper starts itself again with the single
/// argument "--iis-worker", writes one JSON request (operation, pool snapshots and the key root) to
/// the worker's standard input and reads one JSON response (the result, or the failure's type and
/// message) from its standard output. The worker loads the installer keys from that root itself, so
/// no key material crosses the pipe; a hung or crashed worker is bounded by a timeout and detected by its exit code.
/// </summary>
internal static class IisWorkerProtocol
{
    private const string WorkerArgument = "--iis-worker";
    private static readonly TimeSpan WorkerTimeout = TimeSpan.FromMinutes(5);

    internal enum Operation
    {
        Capture,
        Suspend,
        Deregister,
        DeregisterWithoutRestart,
        Resume,
        Rollback,
        RollbackWithoutRestart
    }

    private sealed record Request(Operation Operation, IReadOnlyList<IisPoolSnapshot> Pools, string KeyRoot);

    private sealed record Response(ExternalTransitionResult? Result, string? FailureType, string? FailureMessage);

    public static bool IsWorkerInvocation(string[] args) => args is [WorkerArgument];

    /// <summary>
    /// The worker side. Any failure, including an unreadable request, is reported in the response
    /// with the UnsafeState exit code; success exits with zero.
    /// </summary>
    public static int RunWorker(string[] args)
    {
        Response response;
        InstallerExitCode exitCode;
        try
        {
            Request request = JsonSerializer.Deserialize<Request>(Console.OpenStandardInput())
                ?? throw new InvalidDataException("The IIS worker request is empty.");
            response = new Response(Execute(CreateEngine(request.KeyRoot), request), null, null);
            exitCode = InstallerExitCode.Success;
        }
        catch (Exception exception)
        {
            response = new Response(null, exception.GetType().Name, exception.Message);
            exitCode = InstallerExitCode.UnsafeState;
        }
        using (Stream output = Console.OpenStandardOutput())
        {
            JsonSerializer.Serialize(output, response);
        }
        return (int)exitCode;
    }

    /// <summary>
    /// The supervisor side: runs one operation in a new worker and returns its result, or throws
    /// when the worker failed, timed out or answered with anything but a result.
    /// </summary>
    public static ExternalTransitionResult Invoke(Operation operation, IReadOnlyList<IisPoolSnapshot> pools, string keyRoot)
    {
        ProcessStartInfo start = WorkerStartInfo();
        // Standard error is inherited, so whatever the worker reports there reaches the helper's
        // own error output.
        start.RedirectStandardInput = true;
        start.RedirectStandardOutput = true;
        start.StandardInputEncoding = new UTF8Encoding(false);
        start.StandardOutputEncoding = new UTF8Encoding(false);
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        using Process process = Process.Start(start)
            ?? throw new InvalidOperationException("The IIS worker could not be started.");
        // Output is drained while the request is written, so neither side can block on a full
        // pipe.
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        process.StandardInput.Write(JsonSerializer.Serialize(new Request(operation, pools, keyRoot)));
        process.StandardInput.Close();
        if (!process.WaitForExit(WorkerTimeout))
        {
            process.Kill(entireProcessTree: true);
            process.WaitForExit();
            throw new TimeoutException("The IIS worker did not finish in time.");
        }
        process.WaitForExit();
        Response? response = null;
        try
        {
            response = JsonSerializer.Deserialize<Response>(output.GetAwaiter().GetResult());
        }
        catch (JsonException)
        {
        }
        if (process.ExitCode == (int)InstallerExitCode.Success && response?.Result is not null)
        {
            return response.Result;
        }
        if (response?.FailureType is not null)
        {
            throw new InvalidOperationException(
                $"The IIS worker failed: {response.FailureType}: {response.FailureMessage}");
        }
        throw new InvalidOperationException($"The IIS worker exited with code {process.ExitCode}.");
    }

    /// <summary>
    /// The worker is the running helper when it is the helper's own executable; otherwise, as when
    /// the assembly is loaded by a test host, the executable beside the assembly, and failing that
    /// the assembly run by the dotnet host.
    /// </summary>
    private static ProcessStartInfo WorkerStartInfo()
    {
        string assemblyPath = typeof(IisWorkerProtocol).Assembly.Location;
        string executableName = typeof(IisWorkerProtocol).Assembly.GetName().Name
            + (OperatingSystem.IsWindows() ? ".exe" : string.Empty);
        string? processPath = Environment.ProcessPath;
        string besideAssembly = Path.Combine(Path.GetDirectoryName(assemblyPath) ?? string.Empty, executableName);
        ProcessStartInfo start;
        if (processPath is not null
            && string.Equals(Path.GetFileName(processPath), executableName, StringComparison.OrdinalIgnoreCase))
        {
            start = new ProcessStartInfo(processPath);
        }
        else if (assemblyPath.Length != 0 && File.Exists(besideAssembly))
        {
            start = new ProcessStartInfo(besideAssembly);
        }
        else
        {
            start = new ProcessStartInfo(
                processPath is not null && Path.GetFileNameWithoutExtension(processPath) == "dotnet"
                    ? processPath
                    : "dotnet");
            start.ArgumentList.Add(assemblyPath);
        }
        start.ArgumentList.Add(WorkerArgument);
        return start;
    }

    private static IisExternalStateTransitionEngine CreateEngine(string keyRoot)
    {
        // The same keys the coordinator uses, so snapshots it journaled unprotect and verify here.
        // Off Windows the engine runs against the stand-in host (StandInWindowsHost).
        IInstallerFileProtector protector = OperatingSystem.IsWindows() ? new WindowsInstallerFileProtector() : new StandInFileProtector();
        InstallerKeyMaterial keyMaterial = new InstallerKeyMaterialStore(
            new ProtectedAtomicFileStore(keyRoot, InstallerAccessProfile.Private, protector))
            .GetOrCreate();
        return new IisExternalStateTransitionEngine(
            new InstallerSecretProtector(keyMaterial.EncryptionKey),
            new InstallerIntegrityService(keyMaterial.AuthenticationKey),
            OperatingSystem.IsWindows() ? InstallerTargetLayout.ForCurrentMachine() : StandInWindowsHost.TargetLayout,
            OperatingSystem.IsWindows() ? null : new StandInRegistryStore());
    }

    private static ExternalTransitionResult Execute(IisExternalStateTransitionEngine engine, Request request) =>
        request.Operation switch
        {
            Operation.Capture => engine.Capture(),
            Operation.Suspend => engine.Suspend(request.Pools),
            Operation.Deregister => engine.Deregister(request.Pools),
            Operation.DeregisterWithoutRestart => engine.DeregisterWithoutRestart(request.Pools),
            Operation.Resume => engine.Resume(request.Pools),
            // The selector is restored by the supervisor in its own process, never by the worker.
            Operation.Rollback => engine.Rollback(request.Pools, null),
            Operation.RollbackWithoutRestart => engine.RollbackWithoutRestart(request.Pools, null),
            _ => throw new InvalidDataException("The IIS worker operation is unknown.")
        };
}
