/*
 * Fetches a library's object list, narrows it by name, then fetches each remaining object's full
 * definition and writes its name, bounds, 2d geometry, tags and id into six output trees. GetData
 * copies the inputs onto the component's fields. DoWork runs off the main thread and fills the
 * trees, and SetData hands them to the outputs, so the three steps share state through the parent
 * component rather than through the worker. The tag filter is passed with the list request, while
 * the name filter is applied locally before the per-object fetches. Nothing is fetched unless Load
 * is true.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using EvnoLio;
using EvnoLio.Geometry;
using Zensavo.GrasshopperPlugin;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using GrasshopperAsyncComponent;

namespace Zensavo.GrasshopperComponents
{
    /// <summary>
    /// Lists the objects in a library: either your personal one or a named organization's.
    ///
    /// It returns what the API hands back as-is, geometry, bounds, tags and the id, and does no
    /// default-filling.
    ///
    /// Each object's full definition is fetched separately to read its fields, so
    /// a large library is slow. The calls run in the async worker with progress reporting.
    /// </summary>
    public class ObjectLibraryComponent : GH_AsyncComponent
    {
        /// <summary>
        /// Each name is used both to register a parameter and later to find its index, so the two
        /// uses stay in step as long as only this string is edited.
        /// </summary>
        public static readonly string organizationName = "Organization";
        public static readonly string filterName = "Filter";
        public static readonly string loadName = "Load Objects";
        public static readonly string tagFilterName = "Tag";

        /// <summary>
        /// SetData finds outputs by these names rather than by position, so the registration order
        /// in RegisterOutputParams can differ from the order the trees are written.
        /// </summary>
        public static readonly string object2dName = "Object 2d";
        public static readonly string innerBoundsName = "Inner Bounds";
        public static readonly string outerBoundsName = "Outer Bounds";
        public static readonly string tagsName = "Tags";
        public static readonly string idsName = "Id";
        public static readonly string namesName = "Name";

        /// <summary>
        /// Input values copied here by GetData for DoWork to read; null or false means the input
        /// had no data.
        /// </summary>
        public string organization;
        public string nameFilter;
        public string tagFilter;
        public bool load;

        /// <summary>
        /// Set by the worker, which runs off the main thread, and replaced on the next run.
        /// </summary>
        public List<FurnitureObject> planObjects;

        /// <summary>
        /// Output trees filled by DoWork and read by SetData; each fetched object gets one branch
        /// whose path is its position in the run: {0}, {1} and so on.
        /// </summary>
        public DataTree<string> names = new DataTree<string>();
        public DataTree<object> innerBounds = new DataTree<object>();
        public DataTree<object> outerBounds = new DataTree<object>();
        public DataTree<object> object2d = new DataTree<object>();
        public DataTree<string> tags = new DataTree<string>();
        public DataTree<string> ids = new DataTree<string>();

        public ObjectLibraryComponent()
          : base("Object Library", "Object Library", "Lists the objects in your personal or organization library, with geometry, bounds, tags and ids", "Zensavo", ZensavoCategories.Libraries.ToString())
        {
            // The worker keeps no state of its own; it reads and writes this component's fields
            // through Parent.
            BaseWorker = new ObjectLibraryWorker(this);
        }

        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Zensavo.EmbeddedResources.object_library.png");

        public override Guid ComponentGuid => new Guid("95c62bc7-249c-4cc9-a185-d19b711b99a3");

        protected override string HelpDescription => GrasshopperHelper.BuildHelp(
            Description,
            "The library of object <i>definitions</i> you can draw on, not the objects placed in a variant. For those use Objects In Variant and Objects Position. " +
            "This component takes no Zensavo Data input; it is scoped by organization instead.<br/><br/>" +
            "All six outputs line up item for item, so item i of each describes the same object.<br/><br/>" +
            "Every input is optional. Leave Organization blank for your personal objects. " +
            "Filter matches on name with * as a wildcard: bed* starts with bed, *bed* has bed anywhere. Tag Filter narrows to a single tag. Load is a trigger that fetches the list.<br/><br/>" +
            "Keep the Id output if you intend to edit an object: feeding it back into Object Library Upload updates that object instead of creating a new one."
        );

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter(organizationName, "O", "Organization (leave blank to get your personal Objects)", GH_ParamAccess.item);
            // Each input is marked optional right after it is added, found by name, so an
            // unconnected input raises no error and GetData simply sees no data.
            Params.Input[Params.IndexOfInputParam(organizationName)].Optional = true;

            pManager.AddTextParameter(filterName, "F", "Filter Objects by name, use * as a wild card(ex. bed* (starts with bed), *bed* (has bed anywhere in the name)", GH_ParamAccess.item);
            Params.Input[Params.IndexOfInputParam(filterName)].Optional = true;

            pManager.AddTextParameter(tagFilterName, "TF", "Filter Objects by a tag", GH_ParamAccess.item);
            Params.Input[Params.IndexOfInputParam(tagFilterName)].Optional = true;

            pManager.AddBooleanParameter(loadName, "L", "Load Objects", GH_ParamAccess.item);
            Params.Input[Params.IndexOfInputParam(loadName)].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Wire dense, so item i of every output describes the same object.
            pManager.AddGeometryParameter(object2dName, "2d", "The 2d symbol geometry of the object", GH_ParamAccess.tree);
            pManager.AddGeometryParameter(innerBoundsName, "IB", "Inner bounds: the footprint of the object itself", GH_ParamAccess.tree);
            pManager.AddGeometryParameter(outerBoundsName, "OB", "Outer bounds: footprint plus the clearance needed to use the object", GH_ParamAccess.tree);
            pManager.AddTextParameter(tagsName, "T", "Tags on the object, the values Tag Filter matches against", GH_ParamAccess.tree);
            pManager.AddTextParameter(namesName, "N", "Name of the object", GH_ParamAccess.tree);
            pManager.AddTextParameter(idsName, "ID", "Object id. Feed it back into Object Library Upload to update this object instead of creating a new one", GH_ParamAccess.tree);
        }

        public class ObjectLibraryWorker : WorkerInstance
        {
            public ObjectLibraryWorker(GH_Component parent) : base(parent)
            {
            }

            public override void DoWork(Action<string, double> ReportProgress, Action<string> Done)
            {
                var parent = (ObjectLibraryComponent)Parent;

                // Returns before the trees are cleared, so with Load false the outputs from the
                // last loading run are left in place.
                if (!parent.load) { Done(nameof(ObjectLibraryComponent) + ":Not loading"); return; }

                // Reset every run. GH_AsyncComponent keeps the component alive between solutions, and
                // DataTree<T>.Add appends rather than overwriting, so without these the outputs keep
                // accumulating across runs instead of showing the current library.
                parent.names.Clear();
                parent.innerBounds.Clear();
                parent.outerBounds.Clear();
                parent.object2d.Clear();
                parent.tags.Clear();
                parent.ids.Clear();

                // Blocks the worker thread until the list arrives; the tag filter goes with that
                // request, so planObjects is already narrowed by tag.
                RefreshObjectLibrary().Wait();

                var objectsToProcess = new List<FurnitureObject>();
                // these two filters to keep ourselves from having to download a lot of object data
                if (parent.nameFilter == null || parent.nameFilter == "")
                {
                    // An empty or missing name filter takes the fetched list itself, not a copy.
                    objectsToProcess = parent.planObjects;
                }
                else
                {
                    foreach (FurnitureObject planObject in parent.planObjects)
                    {
                        // Both the name and the pattern are lowercased first, so matching ignores
                        // case: filter "Bed*" and name "Bedside Table" are compared as "bed*" and
                        // "bedside table".
                        if (Regex.IsMatch(planObject.Name.ToLower(), GrasshopperHelper.WildCardToRegular(parent.nameFilter.ToLower())))
                        {
                            objectsToProcess.Add(planObject);
                        }
                    }
                }

                int counter = 0;

                // Checked after filtering, so this covers both an empty library and a filter that
                // matched nothing; the trees stay cleared.
                if (objectsToProcess.Count == 0)
                {
                    Done(nameof(ObjectLibraryComponent) + ":No Objects Found");
                    return;
                }

                foreach (FurnitureObject planObject in objectsToProcess)
                {
                    // Progress is the share done before this object: with 4 objects and none
                    // skipped it reports 0, 0.25, 0.5 and 0.75.
                    ReportProgress(Id, ((double)counter) / objectsToProcess.Count);

                    // One request per object, each waited on in turn, so run time grows with the
                    // number of objects left after the name filter.
                    var fetchObjectTask = SyncHelper.FetchPlanObject(planObject.Id, RhinoHelper.PluginConfig);
                    fetchObjectTask.Wait();
                    var completeObject = fetchObjectTask.Result;

                    // A failed fetch is skipped before counter is incremented, so the next object
                    // reuses this path and branch paths stay consecutive across all six trees.
                    if (completeObject == null) continue;

                    var path = new GH_Path(counter);

                    parent.names.Add(completeObject.Name, path);

                    var innerBoundsData = RhinoHelper.ConvertZensavoGeometryToRhinoGeometry(completeObject.Bounds);
                    // The converter returns object; only a List<object> is spread into the branch,
                    // and anything else becomes a single null item so this tree still has a branch
                    // at the same path as names.
                    if (innerBoundsData is List<object> innerBoundsList)
                    {
                        parent.innerBounds.AddRange(innerBoundsList, path);
                    }
                    else
                    {
                        parent.innerBounds.Add(null, path);
                    }

                    // Same handling as the inner bounds, applied to the clearance outline.
                    var outerBoundsData = RhinoHelper.ConvertZensavoGeometryToRhinoGeometry(completeObject.AccessibilityBounds);
                    if (outerBoundsData is List<object> outerBoundsList)
                    {
                        parent.outerBounds.AddRange(outerBoundsList, path);
                    }
                    else
                    {
                        parent.outerBounds.Add(null, path);
                    }

                    var shape2dData = GrasshopperHelper.ConvertZensavoGeometryToRhinoGeometries(completeObject.Shape2d);
                    // Like the bounds, a null 2d result adds a null item, so this tree keeps the
                    // branch that the others have.
                    if (shape2dData != null)
                    {
                        parent.object2d.AddRange(shape2dData, path);
                    }
                    else
                    {
                        parent.object2d.Add(null, path);
                    }

                    // Tags are copied into a new list; a null tag collection yields an empty list.
                    var tagsList = new List<string>();
                    if (completeObject.Tags != null)
                    {
                        foreach (var tag in completeObject.Tags)
                        {
                            tagsList.Add(tag);
                        }
                    }
                    parent.tags.AddRange(tagsList, path);

                    parent.ids.Add(completeObject.Id, path);

                    counter++;
                }

                Done(nameof(ObjectLibraryComponent) + ":All done");
            }

            /// <summary>
            /// Replaces planObjects with a fresh list on each run. With an organization, the name
            /// is first resolved to its id and that library is fetched; otherwise the personal
            /// library is fetched. Both requests carry the tag filter.
            /// </summary>
            private async Task RefreshObjectLibrary()
            {
                var parent = (ObjectLibraryComponent)Parent;
                if (parent.organization != null)
                {
                    var organizationId = await SyncHelper.GetOrganizationId(parent.organization, RhinoHelper.PluginConfig);
                    parent.planObjects = await SyncHelper.FetchPlanObjects(organizationId, parent.tagFilter, RhinoHelper.PluginConfig);
                }
                else
                {
                    parent.planObjects = await SyncHelper.FetchPlanObjects(parent.tagFilter, RhinoHelper.PluginConfig);
                }
            }

            /// <summary>
            /// The new worker is bound to the same parent, so it sees the same fields and trees.
            /// </summary>
            public override WorkerInstance Duplicate() => new ObjectLibraryWorker(Parent);

            /// <summary>
            /// Fields are reset before reading because GetData leaves the target unchanged when an
            /// input has no data; without the reset, a disconnected input would keep its value from
            /// the previous solution.
            /// </summary>
            public override void GetData(IGH_DataAccess DA, GH_ComponentParamServer Params)
            {
                var parent = (ObjectLibraryComponent)Parent;
                parent.organization = null;
                parent.nameFilter = null;
                parent.tagFilter = null;
                parent.load = false;
                DA.GetData(Params.IndexOfInputParam(loadName), ref parent.load);
                DA.GetData(Params.IndexOfInputParam(organizationName), ref parent.organization);
                DA.GetData(Params.IndexOfInputParam(filterName), ref parent.nameFilter);
                DA.GetData(Params.IndexOfInputParam(tagFilterName), ref parent.tagFilter);
            }

            public override void SetData(IGH_DataAccess DA)
            {
                var parent = (ObjectLibraryComponent)Parent;

                DA.SetDataTree(parent.Params.IndexOfOutputParam(namesName), parent.names);
                DA.SetDataTree(parent.Params.IndexOfOutputParam(innerBoundsName), parent.innerBounds);
                DA.SetDataTree(parent.Params.IndexOfOutputParam(outerBoundsName), parent.outerBounds);
                DA.SetDataTree(parent.Params.IndexOfOutputParam(tagsName), parent.tags);
                DA.SetDataTree(parent.Params.IndexOfOutputParam(object2dName), parent.object2d);
                DA.SetDataTree(parent.Params.IndexOfOutputParam(idsName), parent.ids);
            }
        }
    }
}
