/*
 * Uploads building mass geometry from a Grasshopper tree as variant input. GetData copies the
 * whole Building Mass tree into the worker, and ConvertToVariantData is then called with a branch
 * path, picking the matching branch or the only one there is. CreateBuildingMassWrapper converts
 * breps, extrusions and meshes into EvnoLio geometry. The converted items go into a single
 * VariantDataWrapper bound to the building mass input path, or into none when nothing converts.
 */
using EvnoLio;
using EvnoLio.Geometry;
using Zensavo.GrasshopperPlugin;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using Mesh = EvnoLio.Geometry.Mesh;

namespace Zensavo.GrasshopperComponents
{
    /// <summary>
    /// Uploads building mass geometry as variant input, with one upload per Zensavo Data branch.
    /// </summary>
    public class BuildingMassUploadComponent : ZensavoUploader
    {
        /// <summary>
        /// Public, and used both to register the input and to find its index in GetData.
        /// </summary>
        public static readonly string buildingMassName = "Building Mass";
        /// <summary>
        /// Path and type tag written into every wrapper this component produces.
        /// </summary>
        private static readonly string BuildingMassPath = "inputs/building_mass";
        private static readonly string BuildingMassType = "array<mesh>";

        public override Guid ComponentGuid => new Guid("16FA7604-1ED4-46C9-A1EB-748A5A9D1A1B");
        protected override System.Drawing.Bitmap Icon => GrasshopperPlugin.GrasshopperHelper.GetEmbeddedResource("Zensavo.EmbeddedResources.building_mass_upload.png");
        protected override string ComponentHelp =>
            "One pass per Zensavo Data branch, with Building Mass read at that same branch path. "
            + "A Building Mass tree with exactly one branch is used for every variant; otherwise a "
            + "variant with no matching branch is an error, not a silent skip.<br/><br/>"
            + "This uploads the <i>input</i> the variant is generated from, not a result. After it "
            + "lands, regenerate the variant in Zensavo to see buildings, stories and units change.<br/><br/>"
            + "Building masses authored in the Zensavo web app are owned by the web app and are not "
            + "round-tripped through Grasshopper, so read them with the Building component rather "
            + "than sending them back here.";

        public BuildingMassUploadComponent()
            : base(
                  "Building Mass Upload",
                  "Building Mass Up",
                  "Uploads building mass geometry as the input a variant is generated from",
                  "Zensavo",
                  ZensavoCategories.Hierarchy.ToString()
                  )
        {
            // The worker does the reading and converting; the component itself only registers
            // inputs and receives errors.
            BaseWorker = new BuildingMassUploadWorker(this);
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGeometryParameter(buildingMassName, "BM", "Closed meshes or breps, one per building. A single branch is used for every connected variant", GH_ParamAccess.tree);
            // Building Mass is added before the base inputs, but it is read by name, so moving it
            // does not break GetData.
            base.RegisterInputParams(pManager);
        }

        public class BuildingMassUploadWorker : ZensavoUploaderWorker
        {
            /// <summary>
            /// Filled by GetData and read by ConvertToVariantData, so GetData must run first on the
            /// same worker instance.
            /// </summary>
            GH_Structure<IGH_GeometricGoo> buildingMasses = new GH_Structure<IGH_GeometricGoo>();
            public BuildingMassUploadWorker(GH_Component parent) : base(parent)
            {
            }

            public override List<VariantDataWrapper> ConvertToVariantData(GH_Path branchPath)
            {
                // get_Branch returns null for a path the tree does not hold, which is handled by
                // the fallback below.
                var buildingMassBranch = buildingMasses.get_Branch(branchPath) as List<IGH_GeometricGoo>;
                BuildingMassUploadComponent component = Parent as BuildingMassUploadComponent;

                // A single shared branch serves every variant; otherwise a missing branch is an error.
                if (buildingMassBranch == null || buildingMassBranch.Count == 0)
                {
                    // With exactly one branch, every requested path uses it; if that lone branch
                    // is itself empty, no error is raised and nothing is uploaded.
                    if (buildingMasses.Branches.Count == 1)
                    {
                        buildingMassBranch = buildingMasses.Branches[0];
                    }
                    else
                    {
                        // The error is recorded but the method goes on and returns an empty list
                        // for this path.
                        component.AddError($"No building mass found for path {branchPath}", GH_RuntimeMessageLevel.Error);
                    }
                }

                var result = new List<VariantDataWrapper>();
                // Conversion is skipped entirely for an empty or missing branch, so an empty
                // result never produces a wrapper.
                if (buildingMassBranch != null && buildingMassBranch.Count > 0)
                {
                    GrasshopperHelper.Debug("UploadBuildingMass");
                    result.AddRange(CreateBuildingMassWrapper(buildingMassBranch));
                }

                return result;
            }

            /// <summary>
            /// The new worker keeps the same parent but starts with an empty tree, so it depends on
            /// its own GetData call before converting.
            /// </summary>
            public override GrasshopperAsyncComponent.WorkerInstance Duplicate()
            {
                return new BuildingMassUploadWorker(Parent);
            }

            public override void GetData(IGH_DataAccess DA, GH_ComponentParamServer Params)
            {
                var component = Parent as BuildingMassUploadComponent;
                DA.GetDataTree(component.Params.IndexOfInputParam(buildingMassName), out buildingMasses);

                // The mass tree is read before the base class reads its own inputs.
                base.GetData(DA, Params);
            }

            private List<VariantDataWrapper> CreateBuildingMassWrapper(List<IGH_GeometricGoo> buildingMassBranch)
            {
                var buildingMassData = new List<EvnoLio.Geometry.GeometryBase>();
                // Only breps, extrusions and meshes are handled; any other geometry type in the
                // branch is passed over without a message.
                foreach (var buildingMass in buildingMassBranch)
                {
                    if (buildingMass is GH_Brep)
                    {
                        var brep = buildingMass as GH_Brep;
                        var conversion = GeometryHelper.ToZensavoGeometry(brep.Value);
                        // A brep that gives no Zensavo geometry is dropped, so the upload can hold
                        // fewer items than the branch.
                        if (conversion != null)
                            buildingMassData.Add(conversion);
                    }
                    else if (buildingMass is GH_Extrusion)
                    {
                        var extrusion = buildingMass as GH_Extrusion;
                        var brep = new GH_Brep();
                        // Extrusions go through a brep so they share the brep conversion; a failed
                        // cast throws and stops conversion of the whole branch.
                        bool success = brep.CastFrom(extrusion);
                        if (success)
                        {
                            var conversion = GeometryHelper.ToZensavoGeometry(brep.Value);
                            if (conversion != null)
                                buildingMassData.Add(conversion);
                        }
                        else
                            throw new Exception("Failed to convert Extrusion to a Brep");
                    }
                    else if (buildingMass is GH_Mesh)
                    {
                        var ghMesh = buildingMass as GH_Mesh;
                        var nativeMesh = ghMesh.ToZensavoGeometry();
                        // A mesh that gives no Zensavo geometry is skipped, so the upload can hold
                        // fewer items than the branch did.
                        if (nativeMesh == null)
                            continue;

                        buildingMassData.Add(nativeMesh);

                        // Logs vertex and face counts when the converted geometry is an EvnoLio
                        // Mesh.
                        if (nativeMesh is Mesh nativeMeshGeometry)
                            GrasshopperHelper.Debug($"UploadBuildingComponent found Mesh v:({nativeMeshGeometry.vertices.Length}) f:({nativeMeshGeometry.faces.Length})");
                        else
                            GrasshopperHelper.Debug($"UploadBuildingComponent zensavo mesh was null");
                    }
                }

                var results = new List<VariantDataWrapper>();
                // If every item was skipped, the list stays empty and no wrapper is returned for
                // this branch.
                if (buildingMassData.Count > 0)
                {
                    var zensavoVariantData = new VariantDataWrapper()
                    {
                        VariantData = buildingMassData,
                        VariantDataPath = BuildingMassPath,
                        VariantDataType = BuildingMassType,
                        Weight = buildingMassData.Count
                    };
                    results.Add(zensavoVariantData);
                }

                return results;
            }
           
        }

    }
}
