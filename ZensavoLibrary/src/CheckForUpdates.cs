using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Rhino;
using Rhino.Runtime;
using Yak;

namespace Zensavo
{
    public static class CheckForUpdates
    {
        private static YakClient _client;
        /// <summary>
        /// Built lazily on first use from the semicolon-separated package sources in Rhino's
        /// settings. The static field is not locked, so concurrent first calls may each build a
        /// client.
        /// </summary>
        public static YakClient Client
        {
            get
            {
                if (_client == null)
                {
                    // Getting a list of all the Yak package sources.
                    string[] source = Rhino.ApplicationSettings.PackageManagerSettings.Sources.Split(';');
                    List<IPackageRepository> repositories = new List<IPackageRepository>();
                    foreach (string s in source)
                        repositories.Add(PackageRepositoryFactory.Create(s, new ProductHeaderValue(zensavoPluginName)));

                    // Creating the Yak client object that will allow communication with the Yak server
                    _client = new YakClient(repositories.ToArray())
                    {
                        PackageFolder = HostUtils.AutoInstallPlugInFolder(true)
                    };
                }
                return _client;
            }
        }

        /// <summary>
        /// Gets the latest version of Zensavo available on Yak
        /// </summary>
        /// <param name="includePreRelease">If set to false, the list will only include the latest stable, official releases.</param>
        public static async Task<Yak.Version> GetLatestVersion(bool includePreRelease)
        {
            Stopwatch sw = Stopwatch.StartNew();
            LogHelper.Debug("Getting list of all versions from Yak server", "[Zensavo] ");
            Yak.Version[] allVersions = await Client.Version.GetAll(zensavoPluginName);
            sw.Stop();
            LogHelper.Debug($"Getting list of all versions from Yak server finished in {sw.ElapsedMilliseconds}ms", "[Zensavo] ");
            // Pre-releases are kept only when includePreRelease is true; stable releases are always
            // kept.
            allVersions = allVersions.Where(v => includePreRelease || !v.Prerelease).ToArray();
            List<string> allVersionsList = new List<string>();
            foreach (var item in allVersions)
            {
                allVersionsList.Add(item.Number);
            }

            // A plain string sort would put "1.10.0" before "1.9.0", which is why the
            // natural-order comparer is used.
            allVersionsList.Sort(new AlphaNumericComparator<string>());
            // Last() throws InvalidOperationException when no version of the kept kinds exists.
            string latestVersion = allVersionsList.Last();

            var selectLatestVersion = allVersions.Where(v => v.Number == latestVersion);
            return selectLatestVersion.First();
        }

        /// <summary>
        /// The version is taken from the name of the folder that holds the assembly. Looks like 2.4.0-pre5.
        /// If something goes wrong the value is "undetermined".
        /// </summary>
        /// <returns>Eg. 2.4.0-pre3</returns>
        public static string RunningVersion
        {
            get
            {
                try
                {
                    // Cached after the first successful read, so the assembly path is split only
                    // once.
                    if (_installedVersion == "")
                    {
                        string assemblyPath = Assembly.GetExecutingAssembly().Location;
                        string[] path = assemblyPath.Split(Path.DirectorySeparatorChar);
                        // Takes the name of the folder holding the assembly, e.g.
                        // ".../Zensavo/2.4.0-pre5/Zensavo.dll" gives "2.4.0-pre5".
                        _installedVersion = path[path.Length - 2];
                    }
                }
                catch (Exception e)
                {
                    LogHelper.Debug("Failed to determine RunningVersion " + e.Message + Environment.NewLine + "AssymblyPath:" + Assembly.GetExecutingAssembly().Location, "[Zensavo] ");
                    _installedVersion = Undetermined;
                }

                return _installedVersion;
            }
        }

        /// <returns>True if the running version is a pre-release or a developer version.</returns>
        public static bool IncludePreRelease()
        {
            // Matches "pre" anywhere in the folder name, e.g. "2.4.0-pre3". The developer folder
            // name "net48" also opts in to pre-releases.
            return RunningVersion.Contains("pre") || RunningVersion == ConfigHelper.DeveloperVersion;
        }

        private static string _installedVersion = "";
        private static readonly string zensavoPluginName = "Zensavo";
        public static readonly string Undetermined = "undetermined";

    }
}
