using System.Reflection.PortableExecutable;

namespace TorlaRo;

/// <summary>
/// HasClrHeader is true for a managed image; Architecture is the process architecture the image
/// runs as on a 64-bit machine.
/// </summary>
internal sealed record TargetBinaryInspection(TargetArchitecture Architecture, bool HasClrHeader);

/// <summary>
/// Reads the PE headers of a target binary without loading it.
/// </summary>
internal static class TargetBinaryInspector
{
    public static TargetBinaryInspection Inspect(string path)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // PEReader throws BadImageFormatException for a file that is not a PE image.
        using PEReader reader = new(stream);
        PEHeaders headers = reader.PEHeaders;
        CorHeader? corHeader = headers.CorHeader;
        TargetArchitecture architecture = headers.CoffHeader.Machine switch
        {
            Machine.Amd64 => TargetArchitecture.X64,
            // An IL-only image marked for x86 but not requiring 32 bits is AnyCPU and runs as a
            // 64-bit process.
            Machine.I386 when corHeader is not null
                && (corHeader.Flags & CorFlags.ILOnly) != 0
                && (corHeader.Flags & CorFlags.Requires32Bit) == 0 => TargetArchitecture.X64,
            Machine.I386 => TargetArchitecture.X86,
            _ => throw new NotSupportedException("The target binary architecture is not supported.")
        };
        return new TargetBinaryInspection(architecture, corHeader is not null);
    }
}
