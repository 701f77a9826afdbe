using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Mindscape.Elrolix.Agent.Common.Utilities
{
    public static class ProcessHelpers
    {
        /// <summary>
        /// File names of the CoreCLR runtime on Windows, Linux and macOS.
        /// </summary>
        private static readonly string[] CoreClrFileNames = ["coreclr.dll", "libcoreclr.so", "libcoreclr.dylib"];

        /// <summary>
        /// A module path or file name counts when it is the CoreCLR runtime itself. A bare process
        /// name (such as "MyApp") counts when a running process of that name has the runtime
        /// loaded, so a .NET program passes both by its modules and by its name.
        /// </summary>
        public static bool IsDotNetCoreModule(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) {
                return false;
            }

            if (IsCoreClrFile(fileName)) {
                return true;
            }

            if (Path.GetFileName(fileName) != fileName) {
                return false;
            }

            foreach (Process process in Process.GetProcessesByName(fileName)) {
                using (process) {
                    try {
                        if (process.Modules.Cast<ProcessModule>().Any(module => IsCoreClrFile(module.FileName))) {
                            return true;
                        }
                    } catch (Exception) {
                        // Exited during the check, or its modules can't be read: try the next one.
                    }
                }
            }

            return false;
        }

        private static bool IsCoreClrFile(string fileName)
        {
            return CoreClrFileNames.Contains(Path.GetFileName(fileName), StringComparer.OrdinalIgnoreCase);
        }
    }
}
