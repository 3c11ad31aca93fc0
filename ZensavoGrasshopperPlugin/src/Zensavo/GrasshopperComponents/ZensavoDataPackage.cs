using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EvnoLio;

namespace Zensavo.GrasshopperComponents
{
    /// <summary>
    /// What travels on a "Zensavo Data" wire: one variant with its project and its data keyed by
    /// data path ("inputs/site_boundary", "outputs/stories", ...). The Zensavo component fills it
    /// from the panel; a receiver that lists a path the package does not hold yet has it fetched
    /// once with EnsureVariantData, and every component downstream then shares it.
    /// </summary>
    public class ZensavoDataPackage
    {
        private readonly object loadLock = new object();
        private readonly HashSet<string> triedPaths = new HashSet<string>();
        private List<VariantDataInfo> manifest;

        public Variant Variant { get; set; }
        public Project Project { get; set; }
        public Dictionary<string, VariantData> VariantData { get; set; } = new Dictionary<string, VariantData>();

        /// <summary>
        /// Fetches the listed paths the package does not hold: plan object templates of the
        /// project, the variant-wide outer wall width as a double (mm), anything else from the
        /// variant's manifest. Each path is tried once per package; the messages say what could
        /// not be had.
        /// </summary>
        public List<string> EnsureVariantData(IEnumerable<string> dataPaths, IPluginConfiguration plugin)
        {
            var messages = new List<string>();
            if (dataPaths == null || Variant?.Id == null) return messages;

            lock (loadLock)
            {
                if (VariantData == null) VariantData = new Dictionary<string, VariantData>();
                var missing = dataPaths.Where(path => path != null && !VariantData.ContainsKey(path) && triedPaths.Add(path)).ToList();
                foreach (var path in missing)
                {
                    try
                    {
                        var variantData = Fetch(path, plugin);
                        if (variantData != null)
                            VariantData[path] = variantData;
                    }
                    catch (Exception e)
                    {
                        var inner = e is AggregateException aggregate ? aggregate.GetBaseException() : e;
                        messages.Add("Could not load " + path + " of variant " + Variant.Name + ": " + inner.Message);
                    }
                }
            }
            return messages;
        }

        private VariantData Fetch(string path, IPluginConfiguration plugin)
        {
            if (path == ZensavoComponent.planObjectTemplatesPath)
            {
                var projectId = Project?.Id ?? Variant.ProjectId;
                var templates = Task.Run(() => SyncHelper.FetchPlanObjectTemplate(projectId, plugin)).Result;
                return templates == null ? null : new VariantData { Type = "array<plan_object_template>", Value = templates };
            }

            if (manifest == null)
                manifest = Task.Run(() => SyncHelper.FetchManifestData(Variant.Id, plugin)).Result ?? new List<VariantDataInfo>();

            if (path == ZensavoComponent.outerWallWidthsPath)
            {
                var widths = Task.Run(() => SyncHelper.DownloadDefaultWallWidths(Variant, manifest, plugin)).Result;
                if (widths == null || !widths.TryGetValue(path, out var width) || width?.Value?.Site == null) return null;
                return new VariantData { Type = "outer_wall_width", Value = width.Value.Site.Default };
            }

            var info = manifest.FirstOrDefault(i => i.Path == path);
            if (info == null) return null;
            return Task.Run(() => SyncHelper.FetchVariantDataFromUrl(info.Url, plugin)).Result;
        }
    }
}
