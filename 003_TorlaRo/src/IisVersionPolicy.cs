using System.Security;

namespace TorlaRo;

/// <summary>
/// Decides from the installed IIS version, HKLM\SOFTWARE\Microsoft\InetStp MajorVersion, whether
/// pools may be changed: IIS 10 or later is supported, older versions are not, and a version that
/// cannot be read is unverified.
/// </summary>
internal static class IisVersionPolicy
{
    private const string InetStpKey = @"SOFTWARE\Microsoft\InetStp";
    private const int MinimumMajorVersion = 10;

    public static IisVersionDisposition ReadCurrentMachine(IInstallerRegistryStore registry)
    {
        ComRegistryValueSnapshot majorVersion;
        try
        {
            majorVersion = registry.Read(InstallerRegistryView.Registry64, InetStpKey, "MajorVersion");
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException
            or SecurityException
            or InvalidDataException
            or PlatformNotSupportedException)
        {
            return IisVersionDisposition.Unverified;
        }
        if (!majorVersion.Existed
            || majorVersion.Kind != InstallerRegistryValueKind.Dword
            || majorVersion.IntegerValue is not long major)
        {
            return IisVersionDisposition.Unverified;
        }
        return major >= MinimumMajorVersion
            ? IisVersionDisposition.Supported
            : IisVersionDisposition.Unsupported;
    }
}
