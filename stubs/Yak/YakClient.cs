// Stand-in for Rhino's package manager client, Yak (not served): a package source is a local folder
// of <name>-<version>-<distribution>.yak files, and a package's versions are read from the file names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Yak
{
    public class ProductHeaderValue
    {
        public ProductHeaderValue(string name) { Name = name; }
        public string Name { get; }
    }

    public interface IPackageRepository
    {
        /// <summary>The package's versions in this source.</summary>
        IEnumerable<Version> GetVersions(string packageName);
    }

    public static class PackageRepositoryFactory
    {
        /// <summary>A repository over a local folder (a file:// URI or a path).</summary>
        public static IPackageRepository Create(string source, ProductHeaderValue productHeader) => new FolderRepository(source);
    }

    internal sealed class FolderRepository : IPackageRepository
    {
        private readonly string _folder;

        public FolderRepository(string source)
        {
            source = (source ?? "").Trim();
            _folder = Uri.TryCreate(source, UriKind.Absolute, out var uri) && uri.IsFile ? uri.LocalPath : source;
        }

        /// <summary>
        /// Reads <c>&lt;name&gt;-&lt;version&gt;-&lt;distribution&gt;.yak</c> files (name matched without case),
        /// e.g. zensavo-2.4.0-rh7_14-any.yak: version "2.4.0", distribution "rh7_14-any". A version
        /// with a "-" (2.4.0-pre5) is a pre-release.
        /// </summary>
        public IEnumerable<Version> GetVersions(string packageName)
        {
            if (string.IsNullOrEmpty(_folder) || !Directory.Exists(_folder)) return Enumerable.Empty<Version>();
            var prefix = packageName + "-";
            var byNumber = new Dictionary<string, Version>();
            foreach (var file in Directory.GetFiles(_folder, "*.yak"))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                var rest = name.Substring(prefix.Length);
                var cut = rest.IndexOf("-rh", StringComparison.OrdinalIgnoreCase);
                if (cut <= 0) cut = rest.LastIndexOf('-');
                if (cut <= 0) continue;
                var number = rest.Substring(0, cut);
                var distribution = new Distribution(rest.Substring(cut + 1));
                if (!byNumber.TryGetValue(number, out var version))
                    byNumber[number] = version = new Version(number);
                version.Distributions.Add(distribution);
            }
            return byNumber.Values;
        }
    }

    public class Distribution
    {
        public Distribution(string name) { Name = name; }

        /// <summary>The whole distribution tag, e.g. "rh7_14-any".</summary>
        public string Name { get; }

        /// <summary>The Rhino part of the tag, e.g. "rh7_14".</summary>
        public string RhinoVersionString => Name.Split('-')[0];
    }

    public class Version
    {
        public Version(string number) { Number = number; }
        public string Number { get; }
        public bool Prerelease => Number.Contains("-");
        public List<Distribution> Distributions { get; } = new List<Distribution>();
    }

    public class VersionClient
    {
        private readonly IPackageRepository[] _repositories;
        internal VersionClient(IPackageRepository[] repositories) { _repositories = repositories; }

        /// <summary>Every version of the package found in the sources (a version in several sources appears once, with all its distributions).</summary>
        public Task<Version[]> GetAll(string packageName) => Task.Run(() =>
        {
            var merged = new Dictionary<string, Version>();
            foreach (var v in _repositories.SelectMany(r => r.GetVersions(packageName)))
            {
                if (!merged.TryGetValue(v.Number, out var existing)) merged[v.Number] = v;
                else existing.Distributions.AddRange(v.Distributions.Where(d => existing.Distributions.All(e => e.Name != d.Name)));
            }
            return merged.Values.ToArray();
        });
    }

    public class YakClient
    {
        public YakClient(params IPackageRepository[] repositories) { Version = new VersionClient(repositories ?? new IPackageRepository[0]); }

        public VersionClient Version { get; }

        /// <summary>The folder packages would be installed to (nothing is installed by this stand-in).</summary>
        public string PackageFolder { get; set; }
    }
}
