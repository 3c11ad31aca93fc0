/*
 * Uploads objects to a personal or organization library, one per branch of the Name tree. GetData
 * reads every input tree and the organization onto the worker. DoWork then resolves the
 * organization and, for each Name branch, either creates a new object on the server or builds one
 * locally from a supplied id, fills it from the matching branches through CreateDataForObject, and
 * uploads it. Each upload result is registered on the component as an action id, and there are no
 * outputs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using EvnoLio;
using EvnoLio.Geometry;
using Zensavo.GrasshopperPlugin;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using GrasshopperAsyncComponent;

namespace Zensavo.GrasshopperComponents
{
    /// <summary>
    /// Creates or updates objects in the library.
    /// </summary>
    public class ObjectLibraryUploadComponent : ZensavoSendAsyncComponent
    {
        /// <summary>
        /// Each name is used to register an input and to find its index in GetData, so both uses
        /// must see the identical string, trailing spaces included.
        /// </summary>
        public readonly string shape2dName = "Object 2d";
        public readonly string innerBoundsName = "Inner Bounds";
        public readonly string outerBoundsName = "Outer Bounds";
        public readonly string nameName = "Name";
        public readonly string idName = "Id";
        public readonly string tagsName = "Tags ";
        public readonly string organizationName = "Organization";
        public readonly string sendName = "Send";

        /// <summary>
        /// Exposes the Send input's name to the base class through this override.
        /// </summary>
        public override string SendName => sendName;

        public ObjectLibraryUploadComponent()
          : base("Object Library Upload", "Object Library Up", "Creates or updates objects in your personal or organization library", "Zensavo", ZensavoCategories.Libraries.ToString())
        {
            BaseWorker = new ObjectLibraryUploadWorker(this);
        }

        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Zensavo.EmbeddedResources.object_library_upload.png");

        public override Guid ComponentGuid => new Guid("0c287a6c-9df0-436c-90f9-5dc1c25320a5");

        protected override string ComponentHelp => "<b>Matching</b><br/>" +
                "Strict. The Name tree drives the upload, and 2d Object, " +
                "Inner Bounds, Outer Bounds and Tags are each read at the <i>same</i> branch path. " +
                "There is no single-branch fallback, so build all of them with the same tree structure, one branch per object.<br/><br/>" +
                "<b>Create or update</b><br/>" +
                "Leave Id empty to create new objects. Supply an Id, taken from the Id output of the Object Library component, " +
                "to overwrite that object instead. Getting this wrong is how you end up with duplicates rather than an edit.<br/><br/>" +
                "<b>Scope</b><br/>" +
                "Leave Organization blank to upload to your personal library. Naming an organization uploads to the shared library, where everyone in it sees the change.<br/><br/>" +
                "Inner Bounds, Outer Bounds, Tags, Id and Organization are optional.";

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGeometryParameter(shape2dName, "2d", "The 2d symbol geometry, one branch per object, matched to Name by branch path", GH_ParamAccess.tree);

            pManager.AddGeometryParameter(innerBoundsName, "IB", "Optional. Footprint of the object itself, matched to Name by branch path", GH_ParamAccess.tree);
            Params.Input[Params.IndexOfInputParam(innerBoundsName)].Optional = true;

            pManager.AddGeometryParameter(outerBoundsName, "OB", "Optional. Footprint plus the clearance needed to use the object, matched to Name by branch path", GH_ParamAccess.tree);
            Params.Input[Params.IndexOfInputParam(outerBoundsName)].Optional = true;

            pManager.AddTextParameter(tagsName, "T", "Optional. Tags to attach, matched to Name by branch path", GH_ParamAccess.tree);
            Params.Input[Params.IndexOfInputParam(tagsName)].Optional = true;

            pManager.AddTextParameter(nameName, "N", "Name of the object. Drives the matching: every other geometry input is read at these branch paths", GH_ParamAccess.tree);

            pManager.AddTextParameter(idName, "ID", "The Id of the Object. Only needed when updating an existing Object, you can find it in the Object Library Compounent Id output", GH_ParamAccess.tree);
            Params.Input[Params.IndexOfInputParam(idName)].Optional = true;

            pManager.AddTextParameter(organizationName, "O", "Optional. Organization to upload to; leave blank for your personal library", GH_ParamAccess.item);
            Params.Input[Params.IndexOfInputParam(organizationName)].Optional = true;

            // Runs after the seven inputs above are added, so any inputs the base class registers
            // come after them.
            base.RegisterInputParams(pManager);
        }

        /// <summary>
        /// No outputs: results are reported only through error messages and registered action ids.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
        }
    }

    public class ObjectLibraryUploadWorker : ZensavoSendAsyncWorker
    {
        /// <summary>
        /// Input trees captured by GetData and read by DoWork and CreateDataForObject, each looked
        /// up at the branch paths of names.
        /// </summary>
        protected GH_Structure<IGH_GeometricGoo> shape2ds;
        protected GH_Structure<IGH_GeometricGoo> innerBounds;
        protected GH_Structure<IGH_GeometricGoo> outerBounds;
        protected GH_Structure<GH_String> names;
        protected GH_Structure<GH_String> ids;
        protected GH_Structure<GH_String> tags;
        protected GH_String organization;

        /// <summary>
        /// Static, so it is shared by every worker instance; once fetched it is reused and not
        /// fetched again while the process runs.
        /// </summary>
        protected static List<Organization> organizations;

        public ObjectLibraryUploadWorker(GH_Component parent) : base(parent)
        {
        }

        public override void DoWork(Action<string, double> ReportProgress, Action<string> Done)
        {
            // The base call runs first and sets sendData; when that is false, no upload is
            // attempted.
            base.DoWork(ReportProgress, Done);
            if (!sendData) return;

            AnalyticsHelper.Track("gh_upload_furniture");
            var parent = (ObjectLibraryUploadComponent)Parent;

            try
            {
                if (organizations == null)
                {
                    var fetchOrgsTask = SyncHelper.GetOrganizations(RhinoHelper.PluginConfig);
                    fetchOrgsTask.Wait();
                    organizations = fetchOrgsTask.Result;
                }

                Organization org = null;
                // A missing or empty Organization leaves org null, which selects the personal
                // library below.
                if (!string.IsNullOrEmpty(organization?.Value))
                {
                    // The name matches ignoring case, as the Object Library component's lookup
                    // does. If nothing matches, the error is shown and nothing is uploaded, rather
                    // than creating in the personal library.
                    org = organizations.Find(o => string.Equals(o.Name, organization.Value, StringComparison.OrdinalIgnoreCase));
                    if (org == null)
                    {
                        LogHelper.Debug("Organization " + organization.Value + " not found");
                        parent.AddError("Organization " + organization.Value + " not found, nothing uploaded", GH_RuntimeMessageLevel.Error);
                        // This return is inside the try, so the finally block still calls Done.
                        return;
                    }
                }

                var nameCount = names.PathCount;
                var nameCounter = 0;
                // Cleared before the loop so only this run's action ids are kept.
                parent.ActionIdStatus.Clear();

                // Only the paths of the Name tree are visited; a branch present in another input
                // but not in Name is never uploaded.
                foreach (var path in names.Paths)
                {
                    ReportProgress(Id, ((double)nameCounter) / nameCount);
                    // Only the first item of each Name branch is used.
                    var name = names.get_DataItem(path, 0).Value;

                    string objectId = null;
                    // The id is read at the same path; a missing or empty Id branch means create
                    // rather than update.
                    if (ids.PathExists(path) && ids.get_Branch(path).Count > 0)
                        objectId = ids.get_DataItem(path, 0).Value;

                    FurnitureObject newObject = null;
                    // Three cases: no organization and no id creates in the personal library, an
                    // organization with no id creates in that organization, and any id updates,
                    // whatever the organization.
                    if (org == null && (objectId == null || objectId == ""))
                    {
                        LogHelper.Debug("Creating personal object " + name);
                        var t = SyncHelper.CreateFurnitureObject(name, RhinoHelper.PluginConfig);
                        t.Wait();
                        ReportProgress(Id, ((double)nameCounter) / nameCount);
                        newObject = t.Result;
                    }
                    else if (objectId == null || objectId == "")
                    {
                        LogHelper.Debug("Creating org object " + name + " on org " + org.Name);
                        var t = SyncHelper.CreateFurnitureObject(org.Id, name, RhinoHelper.PluginConfig);
                        t.Wait();
                        ReportProgress(Id, ((double)nameCounter) / nameCount);
                        newObject = t.Result;
                    }
                    else
                    {
                        // update an existing object
                        newObject = new FurnitureObject(name, objectId);
                    }

                    // For an update, the object is built locally from name and id only, not
                    // fetched, so fields CreateDataForObject does not set keep whatever the
                    // FurnitureObject constructor gives them.
                    newObject = CreateDataForObject(newObject, path);

                    var uploadTask = SyncHelper.UploadFurnitureObject(newObject, RhinoHelper.PluginConfig);
                    uploadTask.Wait();
                    // Each upload's result is registered on the component as soon as that upload
                    // finishes.
                    parent.RegisterActionId(uploadTask.Result, 1);
                    nameCounter++;
                }
            }
            catch (Exception e)
            {
                // Any exception ends the loop; objects already uploaded in this run stay uploaded,
                // and the message is shown as a component error.
                Logging.CaptureException(e);
                parent.AddError("Error uploading data " + e.Message, GH_RuntimeMessageLevel.Error);
            }
            finally
            {
                // Runs on every exit from the try, including the organization-not-found return and
                // an exception.
                Done("UploadObject:All done");
            }
        }

        /// <summary>
        /// Fills the object from the branches at the name's path. The 2d shape and the tags are
        /// always replaced, while the bounds are set only when a branch yields at least one
        /// polyline.
        /// </summary>
        private FurnitureObject CreateDataForObject(FurnitureObject newObject, GH_Path path)
        {
            // A missing 2d branch becomes an empty list, so Shape2d is set to an empty list rather
            // than left as it was.
            IList shape2dBranch = shape2ds.get_Branch(path) ?? new List<IGH_GeometricGoo>();
            List<GeometryBase> shapes2d = new List<GeometryBase>();

            foreach (var shape2d in shape2dBranch)
            {
                // Items that are not geometric goo are skipped.
                var shape = shape2d as IGH_GeometricGoo;
                if (shape != null)
                {
                    shapes2d.AddRange(GrasshopperHelper.ToZensavoGeometries(shape));
                }
            }

            newObject.Shape2d = shapes2d;

            List<Polyline> innerBoundsPolylines = new List<Polyline>();
            // Null when the tree has no branch at this path, for example when the optional input
            // is not connected.
            var innerBoundsData = innerBounds.get_Branch(path);
            if (innerBoundsData != null)
            {
                foreach (var innerBoundsObject in innerBoundsData)
                {
                    if (innerBoundsObject == null) continue;
                    List<GeometryBase> innerBoundsGeometry = GrasshopperHelper.ToZensavoGeometries(innerBoundsObject as IGH_GeometricGoo);
                    foreach (var geompart in innerBoundsGeometry)
                    {
                        // Only polylines are kept; any other converted geometry is dropped from
                        // the bounds.
                        if (geompart is Polyline) innerBoundsPolylines.Add(geompart as Polyline);
                    }
                }

                // With no polylines, Bounds is not assigned and keeps the value newObject already
                // had.
                if (innerBoundsPolylines.Count > 0)
                {
                    newObject.Bounds = new Polygon { Polylines = innerBoundsPolylines.ToArray() };
                }
            }

            List<Polyline> outerBoundsPolylines = new List<Polyline>();
            // Handled like the inner bounds, filling AccessibilityBounds instead.
            var outerBoundsData = outerBounds.get_Branch(path);
            if (outerBoundsData != null)
            {
                foreach (var outerBoundsObject in outerBoundsData)
                {
                    if (outerBoundsObject == null) continue;
                    List<GeometryBase> outerBoundsGeometry = GrasshopperHelper.ToZensavoGeometries(outerBoundsObject as IGH_GeometricGoo);
                    foreach (var geompart in outerBoundsGeometry)
                    {
                        if (geompart is Polyline) outerBoundsPolylines.Add(geompart as Polyline);
                    }
                }

                if (outerBoundsPolylines.Count > 0)
                {
                    newObject.AccessibilityBounds = new Polygon { Polylines = outerBoundsPolylines.ToArray() };
                }
            }

            var tagsData = new List<string>();
            // Tags start as an empty list, so the object leaves here with a non-null tag list even
            // when no tags were given.
            newObject.Tags = new List<string>();
            var branch = tags.get_Branch(path);
            if (branch != null && branch.Count > 0)
            {
                foreach (GH_String tag in branch)
                {
                    // Empty strings are dropped: a branch of "chair", "" and "wood" gives
                    // ["chair", "wood"].
                    if (tag.Value != "")
                        tagsData.Add(tag.Value);
                }
                newObject.Tags = tagsData;
            }

            return newObject;
        }
        /// <summary>
        /// The duplicate shares the parent but none of this worker's captured input trees.
        /// </summary>
        public override WorkerInstance Duplicate() => new ObjectLibraryUploadWorker(Parent);

        public override void GetData(IGH_DataAccess DA, GH_ComponentParamServer Params)
        {
            var parent = (ObjectLibraryUploadComponent)Parent;
            // Each tree is read by input name, so the order of these calls does not depend on
            // registration order.
            DA.GetDataTree(parent.Params.IndexOfInputParam(parent.shape2dName), out shape2ds);
            DA.GetDataTree(parent.Params.IndexOfInputParam(parent.innerBoundsName), out innerBounds);
            DA.GetDataTree(parent.Params.IndexOfInputParam(parent.outerBoundsName), out outerBounds);
            DA.GetDataTree(parent.Params.IndexOfInputParam(parent.nameName), out names);
            DA.GetDataTree(parent.Params.IndexOfInputParam(parent.idName), out ids);
            DA.GetDataTree(parent.Params.IndexOfInputParam(parent.tagsName), out tags);
            // Organization is an item input, read by name rather than by index.
            DA.GetData(parent.organizationName, ref organization);
            // The base class reads its own inputs after this worker's trees are set.
            base.GetData(DA, Params);
        }

        /// <summary>
        /// Nothing to write, as the component registers no outputs.
        /// </summary>
        public override void SetData(IGH_DataAccess DA)
        {
        }
    }
}
