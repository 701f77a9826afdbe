using System;
using System.IO;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration
{
    /// <summary>
    /// Finds the installed profiler DLLs in the install layout
    /// &lt;Program Files&gt;\Elrolix\ElrolixProfiler\latest\x64 (x86 under Program Files (x86)).
    /// </summary>
    public class ProfilerLocator
    {
        private const string ProfilerFileName = "ElrolixProfiler.dll";

        /// <summary>
        /// The layout is the same in Azure, so inAzure changes nothing here.
        /// </summary>
        public ProfilerLocator(bool inAzure)
        {
        }

        /// <summary>
        /// Full path of the installed 64-bit profiler, or null when it is not there. The layout
        /// holds one build, used whether or not debug logging is on.
        /// </summary>
        public string DiscoverLatestProfilerX64DllPath(bool debugMode)
        {
            return Discover(Environment.SpecialFolder.ProgramFiles, "x64");
        }

        public string DiscoverLatestProfilerX86DllPath(bool debugMode)
        {
            return Discover(Environment.SpecialFolder.ProgramFilesX86, "x86");
        }

        private static string Discover(Environment.SpecialFolder root, string bitness)
        {
            string rootPath = Environment.GetFolderPath(root);
            if (string.IsNullOrEmpty(rootPath)) {
                return null;
            }

            string path = Path.Combine(rootPath, "Elrolix", "ElrolixProfiler", "latest", bitness, ProfilerFileName);
            return File.Exists(path) ? path : null;
        }
    }
}
