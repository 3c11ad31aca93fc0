using System.Collections.Generic;
using Zensavo.GrasshopperPlugin;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Zensavo.GrasshopperComponents
{
    /// <summary>
    /// Base of the components that read a variant: they take the Zensavo component's output and
    /// turn each package into outputs under the branch path the package came on.
    /// </summary>
    public abstract class ZensavoDataPackageReciever : GH_Component
    {

        /// <summary>How per-story outputs branch: variant branch, building, story.</summary>
        protected static readonly string storyStructureDescription = "{X;Building;Story}";
        /// <summary>How per-unit outputs branch: variant branch, building, story, unit.</summary>
        protected static readonly string unitStructureDescription = "{X;Building;Story;Unit}";

        protected ZensavoDataPackageReciever(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
        }

        /// <summary>
        /// The data paths this component reads. Listing a path makes it available: a package that
        /// does not hold it yet fetches it before SolveForPackageAndPath runs.
        /// </summary>
        public abstract List<string> VariantData { get; }

        protected virtual string ComponentHelp => "";

        protected override string HelpDescription => GrasshopperHelper.BuildHelp(Description,
            "Takes the Zensavo Data output of the Zensavo component; each branch {X} of it is one variant.<br/><br/>" + ComponentHelp);

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter(ZensavoComponent.zensavoDataName, "ZD", "Zensavo Data from the Zensavo component, one variant per branch", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            DA.GetDataTree(Params.IndexOfInputParam(ZensavoComponent.zensavoDataName), out GH_Structure<IGH_Goo> packages);

            foreach (var path in packages.Paths)
            {
                var branch = packages.get_Branch(path);
                for (int i = 0; i < branch.Count; i++)
                {
                    var goo = branch[i] as IGH_Goo;
                    if (goo == null) continue;
                    if (!(goo.ScriptVariable() is ZensavoDataPackage package))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{ZensavoComponent.zensavoDataName} at {path} is not Zensavo Data, connect the Zensavo component's output");
                        continue;
                    }

                    foreach (var message in package.EnsureVariantData(VariantData, RhinoHelper.PluginConfig))
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, message);

                    // Several packages in one branch each get a branch of their own below it.
                    SolveForPackageAndPath(DA, package, branch.Count > 1 ? path.AppendElement(i) : path);
                }
            }
        }

        internal abstract void SolveForPackageAndPath(IGH_DataAccess DA, ZensavoDataPackage zensavoDataPackage, GH_Path path);
    }
}
