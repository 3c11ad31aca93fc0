/*
 * Turns a variant's placed plan object instances into two aligned Grasshopper trees: each
 * instance's template id, and a placement plane. SolveForPackageAndPath skips any package without
 * an instance list, then hands the list to VariantToDataTree. VariantToDataTree puts each instance
 * on a branch derived from its unit id and adds exactly one item to each tree, so item i of Id and
 * item i of Plane always describe the same instance.
 */
using EvnoLio;
using Zensavo.GrasshopperPlugin;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Zensavo.GrasshopperComponents
{
    /// <summary>
    /// Exposes where each plan object instance is placed, as identity plus pose.
    ///
    /// Outputs are branched by unit and line up item for item. Id is the object's template id;
    /// look it up in Objects In Variant to get the object's geometry.
    /// </summary>
    public class ObjectsPositionComponent : ZensavoDataPackageReciever
    {
        /// <summary>
        /// Used both to register the outputs and to find their indices when setting data, so these
        /// strings must stay equal to the registered names.
        /// </summary>
        private static readonly string idName = "Id";
        private static readonly string planeName = "Plane";
        /// <summary>
        /// Path of the instance list inside the package's variant data; without it a package
        /// produces no output.
        /// </summary>
        static readonly string connectionPath = "outputs/plan_object_instances";
        static readonly string planObjectTemplatesPath = ZensavoComponent.planObjectTemplatesPath;

        /// <summary>
        /// Grasshopper saves this id in definitions to find the component again, so changing it
        /// breaks files that already use the component.
        /// </summary>
        public override Guid ComponentGuid { get => new Guid("3FD61569-A99F-4E67-B206-38B43FF4CB50"); }

        protected override string ComponentHelp =>
            "One entry per placed <i>instance</i>, branched by unit " + unitStructureDescription +
            ", so a unit with four identical chairs gives four items. Id and Plane line up item for item.<br/><br/>" +
            "This gives position only. Look the Id up in Objects In Variant to get the geometry, then orient it onto " +
            "the plane here. Match the two components on the Id value, not on the branch path: Objects In Variant " +
            "numbers its branches per object, not per unit.<br/><br/>" +
            "If the outputs are empty, generate the variant in Zensavo first.";

        public ObjectsPositionComponent()
          : base("Objects Position", "Objects Position",
              "Where each plan object instance sits in a variant, as a plane per instance",
              "Zensavo", ZensavoCategories.Geometry.ToString())
        {
        }

        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Zensavo.EmbeddedResources.object position.png");

        /// <summary>
        /// The data paths this component reads from a variant: the instance list and the object
        /// templates.
        /// </summary>
        public override List<string> VariantData => new List<string> { connectionPath, planObjectTemplatesPath };

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Tree access because VariantToDataTree places items on per-unit branches rather than
            // on one list.
            pManager.AddTextParameter(idName, "Id", $"Object id; look it up in Objects In Variant to get the geometry {unitStructureDescription}", GH_ParamAccess.tree);
            pManager.AddGeometryParameter(planeName, "P", $"Placement plane of this instance, one per placed object {unitStructureDescription}", GH_ParamAccess.tree);
        }

        internal override void SolveForPackageAndPath(IGH_DataAccess DA, ZensavoDataPackage zensavoDataPackage, GH_Path path)
        {
            // A missing key is treated as "not generated yet", and the outputs are left unset
            // instead of raising an error.
            if (!zensavoDataPackage.VariantData.ContainsKey(connectionPath))
                return;

            var variantDataObjects = zensavoDataPackage.VariantData[connectionPath];
            var planObjects = zensavoDataPackage.VariantData[planObjectTemplatesPath].Value as List<FurnitureObject>;
            Dictionary<string, FurnitureObject> planObjectLookup = planObjects.GroupBy(planObject => planObject.Id).ToDictionary(g => g.Key, g => g.First());

            var outputs = VariantToDataTree(variantDataObjects, path);
            // Ids and Planes go to outputs looked up by name, so their order in
            // RegisterOutputParams does not matter here.
            DA.SetDataTree(Params.IndexOfOutputParam(idName), outputs.Ids);
            DA.SetDataTree(Params.IndexOfOutputParam(planeName), outputs.Planes);
        }

        /// <summary>
        /// Builds both trees in a single pass over the instance list, adding to Ids and Planes
        /// together at the same branch path.
        /// </summary>
        ObjectPositionDataTrees VariantToDataTree(VariantData variantDataObjects, GH_Path path)
        {
            var variantTrees = new ObjectPositionDataTrees();
            
                foreach (var planObjectInstance in (variantDataObjects.Value as List<PlanObjectInstance>))
                {
                // The path combines the instance's unit id with the indices of the path the
                // component runs at, so instances of the same unit share a branch.
                var planObjectPath = GrasshopperHelper.GetPathFromId(planObjectInstance.UnitId, path.Indices);
                variantTrees.Ids.Add(planObjectInstance.PlanObjectTemplateId, planObjectPath);

                // A null direction still adds an item, a null plane, so the Plane branch stays as
                // long as the Id branch.
                if (planObjectInstance.Direction != null)
                    {
                        // Location and Direction are read as three-element arrays, x, y and z.
                        var position = new Point3d(planObjectInstance.Location[0], planObjectInstance.Location[1], planObjectInstance.Location[2]);
                    var directionVector = new Vector3d(planObjectInstance.Direction[0], planObjectInstance.Direction[1], planObjectInstance.Direction[2]);
                    var translation = Transform.Translation(directionVector);
                    // Point3d is a struct, so this assignment copies the point and the Transform
                    // calls below leave position itself unchanged.
                    var xAxis = position;
                    xAxis.Transform(translation);

                    // Rotation by an angle about a point turns about the world Z axis through that
                    // point, so the y direction lies in the horizontal plane.
                    var rotationTransform =  Transform.Rotation(Math.PI/2, position);
                    if (planObjectInstance.IsFlipped) rotationTransform = Transform.Rotation(-Math.PI / 2, position);

                    var yAxis = position;
                    yAxis.Transform(translation);
                    yAxis.Transform(rotationTransform);

                    // Example: Location (0,0,0) and Direction (1,0,0) give an x point of (1,0,0)
                    // and a y point of (0,1,0), so the normal is +Z; with IsFlipped the y point is
                    // (0,-1,0) and the normal becomes -Z.
                    var plane = new Plane(position, xAxis, yAxis);
                    variantTrees.Planes.Add(new GH_Plane(plane), planObjectPath);
                  
                } else
                {
                    variantTrees.Planes.Add(null, planObjectPath);
                }
             
            }
          
            return variantTrees;
        }

        /// <summary>
        /// Holds the two trees that VariantToDataTree fills in step, one item each per instance.
        /// </summary>
        private class ObjectPositionDataTrees
        {
            public DataTree<object> Ids = new DataTree<object>();
            public DataTree<object> Planes = new DataTree<object>();
        }
    }

    
}
