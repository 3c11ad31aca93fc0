/*
 * Holds the plugin panel's working state for one project and variant, shared through the static
 * Current. Setting Project or Variant also pushes its id, or null, to AnalyticsHelper. It carries
 * input and output variant data, layer settings, the viewport overlay, dirty flags and the sync
 * status. VariantLoaded is a static event, and RaiseVariantLoaded fires it with this instance as
 * sender.
 */
using System;
using System.Collections.Generic;
using EvnoLio;
using Api = EvnoLio;

namespace Zensavo
{
    public class ZensavoPanelState
    {
        private Api.Project _project;
        private Variant _variant;

        public string OrganizationId { get; set; }
        public Api.Project Project
        {
            get => _project;
            set
            {
                _project = value;
                AnalyticsHelper.CurrentProjectId = value ?.Id;
            }
        }
        public Variant Variant
        {
            get => _variant;
            set
            {
                _variant = value;
                AnalyticsHelper.CurrentVariantId = value?.Id;
            }
        }

        public Dictionary<string, VariantData> InputVariantData { get; } = new Dictionary<string, VariantData>();
        public Dictionary<string, VariantData> OutputVariantData { get; set; }

        public RhinoLayerSettings LayerSettings { get; } = new RhinoLayerSettings();

        public bool DirtyStoryWalls { get; set; }
        public bool DirtyWindows { get; set; }

        public ViewportOverlayConduit ViewportOverlay { get; } = new ViewportOverlayConduit();

        public HashSet<string> DirtyLayers { get; } = new HashSet<string>();

        public SyncStatus SyncStatus { get; set; }
        /// <summary>
        /// Import3d sets this for the length of its document writes.
        /// </summary>
        public bool IsWritingToRhino { get; set; }

        public bool WorkWithStoryWalls { get; set; }
        public bool OverwriteWalls { get; set; }

        public bool WorkWithWindows { get; set; }

        /// <summary>
        /// Null until assigned; Import3d dereferences it, so it must be set before an import runs.
        /// </summary>
        public static ZensavoPanelState Current { get; set; } = null;
        public static event EventHandler VariantLoaded;
        public void RaiseVariantLoaded()
        {
            VariantLoaded?.Invoke(this, EventArgs.Empty);
        }
    }
}
