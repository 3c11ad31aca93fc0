using System;
using System.Collections.Generic;
using System.Drawing;
using EvnoLio;
using Zensavo.GrasshopperPlugin;
using Grasshopper.Kernel;
using Rhino;

namespace Zensavo.GrasshopperComponents
{
    /// <summary>
    /// The source of Zensavo Data: the variant loaded in the Zensavo panel, with its project and
    /// the input and output data the panel downloaded, as one package on branch {0}. It solves
    /// again whenever the panel loads a variant.
    /// </summary>
    public class ZensavoComponent : GH_Component
    {
        /// <summary>Variant-wide outer wall width; the package holds it as a double in mm.</summary>
        public static readonly string outerWallWidthsPath = "inputs/outer_wall_width";
        /// <summary>The project's plan object templates, as a List of FurnitureObject.</summary>
        public static readonly string planObjectTemplatesPath = "project/plan_object_templates";

        /// <summary>The name of the wire that carries a ZensavoDataPackage, on this output and on every input that reads it.</summary>
        public static readonly string zensavoDataName = "Zensavo Data";

        private static readonly List<WeakReference<ZensavoComponent>> instances = new List<WeakReference<ZensavoComponent>>();

        static ZensavoComponent()
        {
            ZensavoPanelState.VariantLoaded += OnVariantLoaded;
        }

        public ZensavoComponent()
            : base("Zensavo", "Zensavo",
                  "The variant loaded in the Zensavo panel, as Zensavo Data for the other Zensavo components",
                  "Zensavo", ZensavoCategories.Hierarchy.ToString())
        {
            lock (instances)
            {
                instances.RemoveAll(reference => !reference.TryGetTarget(out _));
                instances.Add(new WeakReference<ZensavoComponent>(this));
            }
        }

        public override Guid ComponentGuid => new Guid("C4D2A7E9-5B13-4F6E-8A0C-2E9D71B46F38");

        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Zensavo.EmbeddedResources.zensavo.png");

        protected override string HelpDescription => GrasshopperHelper.BuildHelp(Description,
            "Sign in and load a variant in the Zensavo Rhino panel first; this component has no inputs and follows the panel, " +
            "solving again whenever another variant is loaded.<br/><br/>" +
            "Zensavo Data holds one package on branch {0}: the variant, its project and its data. Feed it to Building, Story, " +
            "Slabs, Site Boundary, Objects Position and Windows Position to read the variant, or to the upload components to change it. " +
            "Data a component needs beyond what the panel downloaded is fetched the first time that component asks for it.");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter(zensavoDataName, "ZD", "The loaded variant and its data, for the other Zensavo components", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var state = ZensavoPanelState.Current;
            if (state?.Variant == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No variant loaded. Sign in and load a variant in the Zensavo panel.");
                Message = "No variant";
                return;
            }

            var package = FromPanelState(state);
            Message = package.Variant.Name;
            DA.SetData(zensavoDataName, package);
        }

        /// <summary>
        /// A package of the panel's variant. The data is copied, so packages keep what they were
        /// made with when the panel loads again; outputs win where both hold a path.
        /// </summary>
        public static ZensavoDataPackage FromPanelState(ZensavoPanelState state)
        {
            var data = new Dictionary<string, VariantData>(state.InputVariantData);
            if (state.OutputVariantData != null)
                foreach (var entry in state.OutputVariantData)
                    data[entry.Key] = entry.Value;

            return new ZensavoDataPackage
            {
                Variant = state.Variant,
                Project = state.Project,
                VariantData = data,
            };
        }

        private static void OnVariantLoaded(object sender, EventArgs e)
        {
            List<ZensavoComponent> alive = new List<ZensavoComponent>();
            lock (instances)
                foreach (var reference in instances)
                    if (reference.TryGetTarget(out var component)) alive.Add(component);

            // A failing solve must not break the panel's load that raised the event.
            Action expire = () => alive.ForEach(component =>
            {
                try { component.ExpireSolution(true); }
                catch (Exception ex) { GrasshopperHelper.Debug("Zensavo component refresh failed: " + ex.Message); }
            });
            if (RhinoApp.InvokeRequired)
                Eto.Forms.Application.Instance.AsyncInvoke(expire);
            else
                expire();
        }
    }
}
