// Stand-in for Rhino's Rhino.ApplicationSettings (the CAD host is not rebuilt): the package
// manager's sources, taken from the RHINO_PACKAGE_SOURCES environment variable unless a host sets them.
using System;

namespace Rhino.ApplicationSettings
{
    public static class PackageManagerSettings
    {
        private static string sources;

        /// <summary>';'-separated package sources (for the stand-in Yak client: folders of .yak files).</summary>
        public static string Sources
        {
            get => sources ?? Environment.GetEnvironmentVariable("RHINO_PACKAGE_SOURCES") ?? "";
            set => sources = value;
        }
    }
}
