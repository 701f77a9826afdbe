// Stand-in for Gapotchenko.FX.Diagnostics, which the package registry does not serve: only
// Process.ReadEnvironmentVariables(), the one member the agent calls. It reads the environment
// block the process started with from /proc/<pid>/environ, so it works where /proc exists (Linux)
// and for processes the caller may inspect (same user, or root).
using System.Diagnostics;
using System.Text;

namespace Gapotchenko.FX.Diagnostics
{
    public static class ProcessExtensions
    {
        /// <summary>
        /// Reads the environment variables of <paramref name="process"/>. Entries are NUL-separated
        /// "NAME=value" strings; the value keeps any further '='. The first of a repeated name wins.
        /// </summary>
        public static IReadOnlyDictionary<string, string> ReadEnvironmentVariables(this Process process)
        {
            ArgumentNullException.ThrowIfNull(process);

            string path = "/proc/" + process.Id + "/environ";
            if (!File.Exists(path)) {
                throw new PlatformNotSupportedException("Reading another process's environment needs /proc/<pid>/environ.");
            }

            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            string block = Encoding.UTF8.GetString(File.ReadAllBytes(path));
            foreach (string entry in block.Split('\0', StringSplitOptions.RemoveEmptyEntries)) {
                int separator = entry.IndexOf('=');
                if (separator > 0) {
                    result.TryAdd(entry[..separator], entry[(separator + 1)..]);
                }
            }
            return result;
        }
    }
}
