/*
 * Grasshopper component that turns a closed boundary curve and optional entrance and facade curves
 * into a generate-plan job, submits it, polls it until it ends and outputs each result as a JSON
 * string. GetData reads the inputs, hashes them and copies this branch's cached state out of the
 * component's shared BranchStates. DoWork submits only on a rising Generate edge, polls with
 * backoff, fetches public, user and org results and writes them back into that cache. SetData
 * raises the collected messages and emits the templates. The branch dictionary and the touched
 * sets are read and written only under BranchStatesLock.
 */
using Zensavo;
using EvnoLio;
using Zensavo.GrasshopperPlugin;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;
using System.Threading.Tasks;
using GrasshopperAsyncComponent;
using Grasshopper;
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using System.Drawing;
using Polygon = EvnoLio.Geometry.Polygon;

namespace GrasshopperPlugin.Libraries
{

    /// <summary>
    /// Holds the per-branch cache that outlives individual workers: each solve's worker reads it in
    /// GetData and writes it back in PublishToCache, so results survive the Generate input being
    /// released.
    /// </summary>
    public class GeneratePlanComponent : GH_AsyncComponent
    {
        /// <summary>
        /// Grasshopper stores this GUID in saved definitions to find the component again, so
        /// changing it breaks existing files that use it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("E52DA65C-616E-4392-8620-0602EC0E08E8");

        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Zensavo.EmbeddedResources.plan_library.png");

        protected override string HelpDescription => GrasshopperHelper.BuildHelp(
            Description,
            "<b>Inputs</b><br/>" +
            "Bounds takes a single closed planar curve, the outline of the unit to fill. " +
            "Entrance Segments and Outer Segments are optional lists of segments <i>of that boundary</i>, marking where the entrance and the facade are; classifying them gives the solver far more to work with. " +
            "Limit is per library and defaults to 16." +
            "<br/><br/>" +
            "Send fires once on the false to true transition. Outputs are kept when it goes back to false, so the results do not vanish as the button resets. " +
            "The job runs on the Zensavo servers and takes a while; the component polls until it finishes." +
            "<br/><br/>" +
            "<b>Output</b><br/>" +
            "One JSON envelope per result, as a single flat list, ordered public then user then org and sorted by combined score within each group. " +
            "Feed one envelope at a time into Plan Data, Plan Score or Plan Template Geometry." +
            "<br/><br/>" +
            "You must be logged in through the Zensavo Rhino panel, <b>and</b> have an organisation selected there. Without one the component reports \"Select an organisation in the Zensavo panel to use Generate Plan.\" and submits nothing.");

        public const string PipelineHelp =
            "<b>The generate-plan pipeline</b><br/>" +
            "Generate Plan submits a job and returns one JSON envelope per result, as a flat list. Every other component in this category takes a <i>single</i> one of those envelopes and decomposes it, " +
            "so put a List Item between Generate Plan and this component, or graft so each result is solved on its own branch." +
            "<br/><br/>" +
            "Plan Data gives the metadata, Plan Score the scores, Plan Template Geometry the Rhino geometry. Plan Template Geometry then feeds Doors and Plan Objects." +
            "<br/><br/>" +
            "Nothing here reads or writes a variant: there is no Zensavo Data input and no upload. Results are merged from the Zensavo public library, your own library and the organization selected in the Zensavo panel, and each carries a library field saying which it came from. " +
            "An organisation must be selected in the Zensavo panel for Generate Plan to run at all.";

        /// <summary>
        /// These names both register the parameters and look them up in GetData and SetData, so a
        /// rename stays consistent in code but changes the label shown on the component.
        /// </summary>
        static readonly string boundsName = "Bounds";
        static readonly string entranceSegmentsName = "Entrance";
        static readonly string outerSegmentsName = "Outer Walls";
        static readonly string limitName = "Limit";
        static readonly string sendName = "Generate";
        static readonly string planTemplatesOutName = "Plan Templates";

        // Per-branch state, keyed by solve iteration.
        internal readonly object BranchStatesLock = new object();
        /// <summary>
        /// Keyed by DA.Iteration, one entry per input branch; entries are created in GetData,
        /// updated after a job in PublishToCache and pruned at iteration 0 of a solve.
        /// </summary>
        internal readonly Dictionary<int, BranchState> BranchStates = new Dictionary<int, BranchState>();
        /// <summary>
        /// TouchedThisSolve collects the iterations seen in the current solve; at iteration 0 it is
        /// rotated into TouchedLastSolve, which decides which BranchStates entries survive.
        /// </summary>
        internal HashSet<int> TouchedThisSolve = new HashSet<int>();
        internal HashSet<int> TouchedLastSolve = new HashSet<int>();

        // Library name per scope index, in output order.
        static readonly string[] ScopeLibraryNames = new[] { "public", "user", "org" };

        /// <summary>
        /// Indices into ScopeLibraryNames; FetchAndPopulateResults records one of these per result
        /// and turns it into the stamped library name.
        /// </summary>
        internal const int ScopePublic = 0;
        internal const int ScopeUser = 1;
        internal const int ScopeOrg = 2;

        /// <summary>
        /// Cache for one branch: InputHash ties it to one set of inputs, WasSending latches once a
        /// job id comes back so a held Generate input does not resubmit, and the rest is the last
        /// published job state and serialized results.
        /// </summary>
        internal class BranchState
        {
            public string InputHash;
            public bool WasSending;
            public string JobId;
            public string Status;
            public double Progress;
            public readonly List<string> Templates = new List<string>();
        }

        public GeneratePlanComponent()
            : base("Generate Plan", "Gen Plan",
                "Submit a generate-plan job to Zensavo using a closed bounds curve and optional entrance/outer segment classifications, then poll until completion and return the generated plan templates with scores and counts. " +
                "Results are merged from the Zensavo public library, the user's library, and the org selected in the Zensavo panel into a single flat stream; each result's 'library' field identifies its origin.",
                "Zensavo", ZensavoCategories.GeneratePlans.ToString())
        {
            // The async base class works from this worker; the per-solve workers it makes through
            // Duplicate carry over only the parent.
            BaseWorker = new GeneratePlanWorker(this);
        }

        /// <summary>
        /// PollIntervalMs is the wait after a successful poll; failed polls back off from it by
        /// doubling up to MaxBackoffMs, and MaxConsecutiveErrors failures in a row end polling with
        /// an exception.
        /// </summary>
        private const int PollIntervalMs = 1000;
        private const int MaxConsecutiveErrors = 5;
        private const int MaxBackoffMs = 30000;
        private const int MaxPollDurationMs = 1800000; // 30 minutes hard cap per poll operation
        // Cap on the number of results per library; larger inputs are clamped with a warning.
        private const int MaxLimit = 256;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter(boundsName, "B", "Closed planar boundary curve for the unit", GH_ParamAccess.item);
            pManager.AddCurveParameter(entranceSegmentsName, "ES", "Bound segments classified as entrances", GH_ParamAccess.list);
            pManager.AddCurveParameter(outerSegmentsName, "OS", "Bound segments classified as outer (facade) walls", GH_ParamAccess.list);
            pManager.AddIntegerParameter(limitName, "L", "Maximum number of results to return per library (public, user, org). Default 16. Results from all libraries are merged into a single flat output stream, ordered public→user→org and sorted by combined score descending within each library group; each result's 'library' field identifies its origin.", GH_ParamAccess.item);
            pManager.AddBooleanParameter(sendName, "S", "Set to true to submit a job (fires once on the false->true transition; outputs are preserved when set back to false)", GH_ParamAccess.item);

            // Bounds is the only required input; the other four may be left unconnected, and the
            // worker then keeps its defaults: empty classifier lists, a limit of 16 and Generate
            // false.
            Params.Input[Params.IndexOfInputParam(entranceSegmentsName)].Optional = true;
            Params.Input[Params.IndexOfInputParam(outerSegmentsName)].Optional = true;
            Params.Input[Params.IndexOfInputParam(limitName)].Optional = true;
            Params.Input[Params.IndexOfInputParam(sendName)].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter(planTemplatesOutName, "PT", "Per-result JSON envelope containing the plan template, room counts, scores, and a 'library' field ('public'/'user'/'org') identifying the source library. Emitted as a single flat list.", GH_ParamAccess.list);
        }

        /// <summary>
        /// One instance per solve iteration: its fields hold that branch's inputs, the state copied
        /// from the cache, and messages collected during the work for SetData to raise on the
        /// component.
        /// </summary>
        private class GeneratePlanWorker : WorkerInstance
        {
            /// <summary>
            /// Simple is the kind for any stretch of an edge that no classifier covers; KindAtParam
            /// ranks Entrance over Outer over Simple where spans overlap.
            /// </summary>
            private enum SegmentClassification
            {
                Simple = 0,
                Entrance = 1,
                Outer = 2
            }

            // Cut points closer together than CutPointEpsilon are duplicates.
            private const double MinOverlapFraction = 0.5;
            /// <summary>
            /// Sorted cut parameters within this distance of the previous kept cut are dropped, so
            /// two classifiers ending at the same point make one boundary instead of a zero-length
            /// interval.
            /// </summary>
            private const double CutPointEpsilon = 1e-9;
            /// <summary>
            /// Compared against (T1 - T0) times the edge length, so on an edge 1000 long a piece
            /// spanning 0.0004 of the edge, 0.4 long, is merged into a neighbour.
            /// </summary>
            private const double MinSliverLength = 1.0; // mm; drops near-zero pieces from float noise

            // Model-unit distance within which a classifier endpoint counts as lying on a bound edge.
            private const double CollinearityToleranceMm = 10.0;

            /// <summary>
            /// Cleared and refilled in GetData; null entries are skipped wherever these lists are
            /// used.
            /// </summary>
            private readonly List<Curve> entranceSegmentsInput = new List<Curve>();
            private readonly List<Curve> outerSegmentsInput = new List<Curve>();
            private Curve boundsInput;
            /// <summary>
            /// Starts at 16 so an unconnected Limit input keeps the default; GetData also maps zero
            /// or negative values to 16 and clamps values above MaxLimit.
            /// </summary>
            private int limitInput = 16;
            private bool limitClamped = false;
            private bool send;
            /// <summary>
            /// Serialized result envelopes that SetData outputs: the cached copy taken in GetData,
            /// replaced by FetchAndPopulateResults after a successful fetch.
            /// </summary>
            private readonly List<string> templates = new List<string>();
            /// <summary>
            /// Messages are buffered during the work and raised on the component only in SetData.
            /// </summary>
            private readonly List<(GH_RuntimeMessageLevel Level, string Message)> workerErrors = new List<(GH_RuntimeMessageLevel, string)>();

            // Captured from GetData for the pending solve.
            private int iteration;
            /// <summary>
            /// inputHash decides which cache entry this worker may write back to; the fields after
            /// it mirror BranchState, so a run that submits nothing still outputs the cached
            /// values.
            /// </summary>
            private string inputHash;
            private bool wasSending;
            private string jobId;
            private string status;
            private double progress;

            public GeneratePlanWorker(GH_Component parent) : base(parent) { }
            public override WorkerInstance Duplicate() => new GeneratePlanWorker(Parent);

            private void AddError(string message, GH_RuntimeMessageLevel level)
            {
                workerErrors.Add((level, message));
            }

            /// <summary>
            /// Reads and normalises the inputs, hashes them, prunes branches from older solves and
            /// loads this branch's cached state into the worker fields.
            /// </summary>
            public override void GetData(IGH_DataAccess DA, GH_ComponentParamServer Params)
            {
                // The iteration is the branch key for BranchStates and the touched sets.
                iteration = DA.Iteration;
                // Messages from an earlier solve are dropped so SetData reports only this run's.
                workerErrors.Clear();

                DA.GetData(boundsName, ref boundsInput);

                entranceSegmentsInput.Clear();
                outerSegmentsInput.Clear();
                DA.GetDataList(entranceSegmentsName, entranceSegmentsInput);
                DA.GetDataList(outerSegmentsName, outerSegmentsInput);
                DA.GetData(limitName, ref limitInput);
                // Example: an input of 0 or -3 becomes 16; 500 becomes 256 with a warning.
                if (limitInput <= 0) limitInput = 16;
                limitClamped = limitInput > MaxLimit;
                if (limitClamped)
                {
                    limitInput = MaxLimit;
                    AddError($"Limit exceeds maximum of {MaxLimit}, clamping.", GH_RuntimeMessageLevel.Warning);
                }

                DA.GetData(sendName, ref send);

                // Taken after clamping, so limits of 300 and 500 both hash as 256 and do not count
                // as new inputs; Generate is not part of the hash, so toggling it keeps the
                // branch's cache.
                inputHash = ComputeInputHash();

                if (Parent is GeneratePlanComponent parent)
                {
                    lock (parent.BranchStatesLock)
                    {
                        // Iteration 0 starts a new solve: the previous solve's touched set becomes
                        // TouchedLastSolve and any entry not in it is removed. Example: a solve
                        // over iterations 0 to 3 followed by one over 0 and 1 keeps 2 and 3
                        // through that solve and removes them at the start of the next one.
                        if (iteration == 0)
                        {
                            parent.TouchedLastSolve = parent.TouchedThisSolve;
                            parent.TouchedThisSolve = new HashSet<int>();

                            // Keys are gathered first and removed after the loop because a
                            // Dictionary cannot be changed while it is being enumerated.
                            List<int> staleIterations = null;
                            foreach (var kvp in parent.BranchStates)
                            {
                                if (!parent.TouchedLastSolve.Contains(kvp.Key))
                                {
                                    if (staleIterations == null) staleIterations = new List<int>();
                                    staleIterations.Add(kvp.Key);
                                }
                            }
                            if (staleIterations != null)
                            {
                                foreach (var staleIteration in staleIterations)
                                    parent.BranchStates.Remove(staleIteration);
                            }
                        }

                        // Marks this branch as live so the pruning at the start of the next solve
                        // keeps it.
                        parent.TouchedThisSolve.Add(iteration);

                        // A changed hash drops the branch's in-flight job reference: it belongs to inputs the user
                        // has since replaced, so any result it returns would be stale. The backend job is left to
                        // run out its own course; nothing here waits on it.
                        if (!parent.BranchStates.TryGetValue(iteration, out var branch) || branch.InputHash != inputHash)
                        {
                            branch = new BranchState { InputHash = inputHash };
                            parent.BranchStates[iteration] = branch;
                        }

                        // The worker works on copies; only PublishToCache writes back, so a run
                        // that stops early leaves the cache as it was and SetData still outputs
                        // these cached templates.
                        jobId = branch.JobId;
                        status = branch.Status;
                        progress = branch.Progress;
                        templates.Clear();
                        templates.AddRange(branch.Templates);
                    }
                }
            }

            /// <summary>
            /// Builds a plain string rather than a digest: the bounds vertices, then '|' and each
            /// classifier list's lines, then '|' and the limit. Bounds that are not polylines add
            /// no vertices to the string.
            /// </summary>
            private string ComputeInputHash()
            {
                // The hash covers the bounds, both classifier lists and the limit, so a change to any of them
                // counts as new inputs.
                var sb = new System.Text.StringBuilder();

                if (boundsInput != null && boundsInput.TryGetPolyline(out var bp))
                    foreach (var p in bp) sb.Append(p.X).Append(',').Append(p.Y).Append(',').Append(p.Z).Append(';');

                sb.Append('|');
                FoldCurves(entranceSegmentsInput, sb);
                sb.Append('|');
                FoldCurves(outerSegmentsInput, sb);

                sb.Append('|').Append(limitInput);

                return sb.ToString();
            }

            // Appends every line of each curve, as CurveToLines splits it, to the hash.
            private static void FoldCurves(List<Curve> curves, System.Text.StringBuilder sb)
            {
                foreach (var curve in curves)
                {
                    // Null curves are skipped here as in AddClassified, so the hash and the
                    // classification see the same lines.
                    if (curve == null) continue;
                    foreach (var line in CurveToLines(curve))
                        sb.Append(line.FromX).Append(',').Append(line.FromY).Append(',').Append(line.FromZ).Append('-')
                          .Append(line.ToX).Append(',').Append(line.ToY).Append(',').Append(line.ToZ).Append(';');
                }
            }

            /// <summary>
            /// Runs the job for one branch: latch check, organisation check, request build, submit,
            /// poll, fetch, then publish to the cache. The cancellation returns come before
            /// PublishToCache, so a cancelled run leaves the cache untouched.
            /// </summary>
            public override void DoWork(Action<string, double> ReportProgress, Action<string> Done)
            {
                var parent = Parent as GeneratePlanComponent;

                if (CancellationToken.IsCancellationRequested)
                {
                    Done("GeneratePlan: cancelled");
                    return;
                }

                // This branch only; GetData created its state.
                lock (parent.BranchStatesLock)
                {
                    // GetData created or refreshed this entry just before, so the indexer looks it
                    // up directly.
                    var branch = parent.BranchStates[iteration];
                    // WasSending records that a job was submitted; it is cleared only when Send is released.
                    wasSending = branch.WasSending;
                    // Releasing Generate clears the latch, so the next false-to-true change
                    // submits again.
                    if (!send) branch.WasSending = false;
                }

                // Example: Generate true with the latch set returns "already submitted", and
                // Generate false returns "not sent"; in both cases SetData outputs the templates
                // GetData copied from the cache.
                if (!send || wasSending)
                {
                    Done(send ? "GeneratePlan: already submitted" : "GeneratePlan: not sent");
                    return;
                }

                // The organisation comes from the Zensavo panel; without one nothing is submitted.
                var panelOrgId = ZensavoPanelState.Current?.OrganizationId;
                if (string.IsNullOrEmpty(panelOrgId))
                {
                    AddError("Select an organisation in the Zensavo panel to use Generate Plan.", GH_RuntimeMessageLevel.Error);
                    Done("GeneratePlan: no organisation selected");
                    return;
                }

                try
                {
                    // BuildRequest records its own error message and returns null when the bounds
                    // are missing or unusable.
                    GeneratePlan request = BuildRequest(panelOrgId);
                    if (request == null)
                    {
                        Done("GeneratePlan: invalid input");
                        return;
                    }

                    if (!CancellationToken.IsCancellationRequested)
                        parent?.UpdateMessage("Submitting job...");

                    // The full request JSON is logged only in debug mode, with null members left
                    // out of the dump.
                    LogHelper.LoadConfigIfNeeded();
                    if (LogHelper.isDebug)
                        GrasshopperHelper.Debug($"GeneratePlan request: {JsonConvert.SerializeObject(request, Formatting.None, HttpRequestHelper.IgnoreNullSettings)}");

                    Task<GeneratePlanJob> startTask = SyncHelper.StartGeneratePlan(request, RhinoHelper.PluginConfig);
                    // Wait with the token throws OperationCanceledException on cancellation,
                    // handled below; GetResult then rethrows a task failure as its original
                    // exception rather than an AggregateException.
                    startTask.Wait(CancellationToken);
                    GeneratePlanJob job = startTask.GetAwaiter().GetResult();

                    GrasshopperHelper.Debug($"GeneratePlan submitted, jobId={job?.Id} status={job?.Status}");

                    // Without a job id nothing was submitted for this branch, so the latch stays
                    // clear and a later solve with Generate true tries again.
                    if (string.IsNullOrEmpty(job?.Id))
                    {
                        AddError("Backend did not return a job id.", GH_RuntimeMessageLevel.Error);
                        Done("GeneratePlan: no jobId");
                        return;
                    }

                    // Mark this branch's submission only now that a job exists for it. Holding it clear until
                    // this point keeps a "nothing was submitted" run from latching WasSending shut for every
                    // later identical-hash run.
                    lock (parent.BranchStatesLock)
                    {
                        // Null-ok: the branch can be removed by a sibling solve between this lock and the last,
                        // in which case there is nothing here to mark.
                        if (parent.BranchStates.TryGetValue(iteration, out var branch) && branch.InputHash == inputHash)
                            branch.WasSending = true;
                    }

                    // The worker fields now describe the new job; they reach the cache only
                    // through PublishToCache.
                    var myJobId = job.Id;

                    jobId = myJobId;
                    status = job.Status;

                    if (!CancellationToken.IsCancellationRequested)
                        parent?.UpdateMessage("Polling job...");

                    // Returns a job whose IsTerminal is set or whose progress reached 1, or throws
                    // on cancellation, on timeout or after repeated poll failures.
                    GeneratePlanJob finalJob = PollUntilTerminal(myJobId, ReportProgress);
                    if (finalJob == null)
                    {
                        Done("GeneratePlan: cancelled");
                        return;
                    }

                    status = finalJob.Status;
                    progress = finalJob.Progress;

                    // Success is a "succeeded" status, or progress of at least 1 with any status
                    // but "failed". Example: status "done" at progress 1.0 counts as success;
                    // status "failed" at 1.0 does not.
                    bool succeeded = finalJob.Status == "succeeded" || (finalJob.Progress >= 1.0 && finalJob.Status != "failed");
                    if (succeeded)
                    {
                        if (!CancellationToken.IsCancellationRequested)
                            parent?.UpdateMessage("Fetching results...");

                        FetchAndPopulateResults(myJobId, panelOrgId, ReportProgress);
                    }
                    else
                    {
                        // A job that did not succeed adds a warning and fetches nothing, so
                        // templates keep what GetData copied from the cache and are published
                        // again with the new status.
                        AddError($"Generate plan job ended with status '{finalJob.Status}'", GH_RuntimeMessageLevel.Warning);
                    }

                    // Reached only when nothing was thrown; the error path below skips it and
                    // leaves the branch cache as it was.
                    PublishToCache(parent);
                }
                catch (OperationCanceledException)
                {
                    GrasshopperHelper.Debug("GeneratePlan: cancelled");
                    Done("GeneratePlan: cancelled");
                    return;
                }
                catch (Exception x)
                {
                    AddError(x.ToString(), GH_RuntimeMessageLevel.Error);
                    GrasshopperHelper.WriteError("GeneratePlan error: " + x);
                    Logging.CaptureException(x);
                }

                // Reports the most recent status this worker saw, starting from the cached one, or
                // "done" when there is none.
                Done($"GeneratePlan: {status ?? "done"}");
            }

            /// <summary>
            /// Publishes the finished result into this solve's own branch state, unless the run was cancelled or
            /// the branch's inputs have changed since.
            /// </summary>
            private void PublishToCache(GeneratePlanComponent parent)
            {
                if (parent == null) return;
                lock (parent.BranchStatesLock)
                {
                    // Both checks run under the lock, so a solve that has since replaced or
                    // removed the branch is not overwritten with results for old inputs.
                    if (CancellationToken.IsCancellationRequested) return;
                    if (!parent.BranchStates.TryGetValue(iteration, out var branch) || branch.InputHash != inputHash) return;
                    branch.JobId = jobId;
                    branch.Status = status;
                    branch.Progress = progress;
                    branch.Templates.Clear();
                    branch.Templates.AddRange(templates);
                }
            }

            /// <summary>
            /// Raises the buffered messages on the component, then outputs templates, which hold
            /// either freshly fetched results or the copy GetData took from the cache.
            /// </summary>
            public override void SetData(IGH_DataAccess DA)
            {
                var parent = Parent as GeneratePlanComponent;

                if (parent != null)
                    foreach (var (level, msg) in workerErrors)
                        parent.AddRuntimeMessage(level, msg);

                DA.SetDataList(planTemplatesOutName, templates);
            }

            /// <summary>
            /// Validates the bounds, puts them in clockwise order, classifies their edges and wraps
            /// both in a request; only Bounds, AdjacentSegments and OrgId are set, and the other
            /// request fields keep their default values.
            /// </summary>
            private GeneratePlan BuildRequest(string panelOrgId)
            {
                if (boundsInput == null)
                {
                    AddError("Bounds curve is required", GH_RuntimeMessageLevel.Error);
                    return null;
                }

                // Only curves that are exactly polylines pass; anything else comes back null and
                // fails the check below.
                var boundsPolyline = ToPolyline(boundsInput);
                // Fewer than 3 points cannot enclose an area; closure is checked separately so the
                // two cases give distinct messages.
                if (boundsPolyline == null || boundsPolyline.Count < 3)
                {
                    AddError("Bounds must be a closed polyline", GH_RuntimeMessageLevel.Error);
                    return null;
                }
                if (!boundsPolyline.IsClosed)
                {
                    AddError("Bounds polyline must be closed", GH_RuntimeMessageLevel.Error);
                    return null;
                }

                // Reversal happens before classification, so the adjacent segments come out in the
                // same clockwise order as the bounds sent to the server.
                if (IsCounterClockwise(boundsPolyline))
                    boundsPolyline = ReversePolyline(boundsPolyline);

                var bounds = new Polygon((EvnoLio.Geometry.Polyline)GeometryHelper.ToZensavoGeometry(boundsPolyline));
                var adjacentSegments = ClassifySegments(boundsPolyline);

                var request = new GeneratePlan
                {
                    Params = new GeneratePlanParams
                    {
                        Bounds = bounds,
                        AdjacentSegments = adjacentSegments
                    }
                };

                // The panel is the only organisation selector this component offers; there is no component
                // input for one, so the org merge always runs in this mode.
                if (!string.IsNullOrEmpty(panelOrgId))
                    request.OrgId = panelOrgId;

                return request;
            }

            /// <summary>
            /// Polls the job until the server reports it terminal or at full progress. Cancellation
            /// and a locked component surface as OperationCanceledException; the 30-minute cap and
            /// MaxConsecutiveErrors failures in a row surface as plain exceptions, all handled in
            /// DoWork.
            /// </summary>
            private GeneratePlanJob PollUntilTerminal(string jobId, Action<string, double> ReportProgress)
            {
                var parent = Parent as GeneratePlanComponent;
                int consecutiveErrors = 0;
                int pollCount = 0;
                var pollStart = DateTime.UtcNow;

                while (true)
                {
                    CancellationToken.ThrowIfCancellationRequested();
                    // A locked component counts as cancellation, checked both before each poll and
                    // after each wait.
                    if (parent?.Locked == true)
                        throw new OperationCanceledException();

                    var elapsed = DateTime.UtcNow - pollStart;
                    // Example: the message reports MaxPollDurationMs / 60000, that is 30 minutes.
                    if (elapsed.TotalMilliseconds > MaxPollDurationMs)
                        throw new Exception($"Polling job {jobId} exceeded maximum duration of {MaxPollDurationMs / 60000} minutes");

                    GeneratePlanJob job = null;
                    try
                    {
                        Task<GeneratePlanJob> getTask = SyncHelper.GetGeneratePlanJob(jobId, RhinoHelper.PluginConfig);
                        getTask.Wait(CancellationToken);
                        job = getTask.GetAwaiter().GetResult();
                        // A successful response resets the failure streak, so only unbroken runs
                        // of failures count toward the limit.
                        consecutiveErrors = 0;
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrown ahead of the general catch so cancellation is never counted as
                        // a poll failure.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        consecutiveErrors++;
                        GrasshopperHelper.Debug($"GeneratePlan poll #{pollCount} failed: {ex.Message} (consecutive errors: {consecutiveErrors})");
                        // Example: with MaxConsecutiveErrors of 5 the fifth failure in a row
                        // throws; the first four only wait and retry.
                        if (consecutiveErrors >= MaxConsecutiveErrors)
                            throw new Exception($"Polling job {jobId} failed {consecutiveErrors} times in a row: {ex.Message}", ex);
                    }

                    ++pollCount;

                    if (job != null)
                    {
                        if (!CancellationToken.IsCancellationRequested)
                        {
                            var progressMessage = $"{job.Status} {job.Progress:P0}";
                            parent?.UpdateMessage(progressMessage);
                        }

                        GrasshopperHelper.Debug($"GeneratePlan poll #{pollCount}: jobId={jobId} status={job.Status} progress={job.Progress}");

                        // Either the server's terminal flag or full progress ends polling, so a
                        // job reporting progress 1 without the flag is still treated as finished.
                        if (job.IsTerminal || job.Progress >= 1.0)
                            return job;
                    }

                    // After a failure the wait doubles with the streak: 1 failure waits 2000 ms, 2
                    // wait 4000, 3 wait 8000, 4 wait 16000; the exponent stops at 5 and the wait
                    // at 30000 ms. A successful poll waits the plain 1000 ms.
                    int waitMs = job == null
                        ? Math.Min(PollIntervalMs * (1 << Math.Min(consecutiveErrors, 5)), MaxBackoffMs)
                        : PollIntervalMs;
                    // WaitOne returns early when the token is cancelled, so cancellation does not
                    // sit out the interval.
                    if (CancellationToken.WaitHandle.WaitOne(waitMs))
                        CancellationToken.ThrowIfCancellationRequested();
                    if (parent?.Locked == true)
                        throw new OperationCanceledException();
                }
            }

            /// <summary>
            /// Requests results of all three scopes, fills in abridged entries with per-result
            /// fetches, stamps each with its library name and serializes it; templates is replaced
            /// only at the end, so a cancellation part-way leaves the previous list in place.
            /// </summary>
            private void FetchAndPopulateResults(string jobId, string panelOrgId, Action<string, double> ReportProgress)
            {
                var parent = Parent as GeneratePlanComponent;

                if (parent?.Locked == true)
                    throw new OperationCanceledException();

                // Results for the public, user and panel-selected org libraries, up to the limit each.
                Task<MultiScopeGeneratePlanResults> libTask = SyncHelper.GetGeneratePlanResultsMultiScope(jobId, RhinoHelper.PluginConfig, limitInput, panelOrgId, CancellationToken);
                libTask.Wait(CancellationToken);
                // A null response is treated as three empty lists.
                var libRes = libTask.GetAwaiter().GetResult() ?? new MultiScopeGeneratePlanResults();

                // Flattened in output order, public then user then org, with each entry's scope alongside.
                var resultsInOrder = new List<GeneratePlanResult>(libRes.Public.Count + libRes.User.Count + libRes.Org.Count);
                // resultsInOrder and scopeByIndex run in parallel: entry i of the first is a
                // result and entry i of the second its scope index.
                var scopeByIndex = new List<int>(resultsInOrder.Capacity);

                foreach (var listed in libRes.Public) { resultsInOrder.Add(listed); scopeByIndex.Add(ScopePublic); }
                foreach (var listed in libRes.User) { resultsInOrder.Add(listed); scopeByIndex.Add(ScopeUser); }
                foreach (var listed in libRes.Org) { resultsInOrder.Add(listed); scopeByIndex.Add(ScopeOrg); }

                // Abridged entries (no plan template) are hydrated with a per-result fetch; all fetches are
                // started at once and awaited in order below.
                var detailTasks = resultsInOrder.Select<GeneratePlanResult, Task<GeneratePlanResult>>(listed =>
                    listed?.PlanTemplate == null && !string.IsNullOrEmpty(listed?.Id)
                        ? SyncHelper.GetGeneratePlanResult(jobId, listed.Id, RhinoHelper.PluginConfig, CancellationToken)
                        : Task.FromResult(listed)).ToArray();

                // ToArray above forces the Select to run at once, so every detail fetch is in
                // flight before the first wait; entries that already carry a template, or have no
                // id, are wrapped in completed tasks.
                var settings = new JsonSerializerSettings { Formatting = Formatting.None, NullValueHandling = NullValueHandling.Ignore };
                var serialized = new List<string>(resultsInOrder.Count);
                int total = resultsInOrder.Count;
                for (int i = 0; i < total; i++)
                {
                    // Checked before each wait so cancellation or locking stops the loop between
                    // results.
                    if (CancellationToken.IsCancellationRequested || parent?.Locked == true)
                        throw new OperationCanceledException();

                    GeneratePlanResult r;
                    try
                    {
                        detailTasks[i].Wait(CancellationToken);
                        // A detail fetch that yields null falls back to the abridged entry.
                        r = detailTasks[i].GetAwaiter().GetResult() ?? resultsInOrder[i];
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // A failed detail fetch is reported once for that result and does not stop
                        // the others; the abridged entry is emitted in its place.
                        Logging.CaptureException(ex);
                        AddError($"Detail fetch failed for result {resultsInOrder[i]?.Id}: {ex.Message} — using abridged result.", GH_RuntimeMessageLevel.Warning);
                        r = resultsInOrder[i];
                    }

                    // A null entry with no detail produces no envelope, so the output can be
                    // shorter than the combined list counts.
                    if (r == null) continue;

                    // Stamp the origin on every emitted result so a downstream
                    // reader can tell which library a result came from.
                    r.Library = ScopeLibraryNames[scopeByIndex[i]];

                    // Null members are dropped from each envelope, so an unset template or score
                    // is left out of the JSON instead of written as null.
                    var resJson = JsonConvert.SerializeObject(r, settings);
                    serialized.Add(resJson);

                    // Reports the fraction done: with 4 results the values are 0.25, 0.5, 0.75 and
                    // 1.
                    if (total > 0 && !CancellationToken.IsCancellationRequested)
                        ReportProgress(this.Id, (double)(i + 1) / total);
                }

                templates.Clear();
                templates.AddRange(serialized);
            }

            private static Polyline ToPolyline(Curve curve)
            {
                if (curve.TryGetPolyline(out var polyline))
                {
                    return polyline;
                }
                return null;
            }

            /// <summary>
            /// Shoelace sum over consecutive vertex pairs in the XY plane, ignoring Z; the closed
            /// polyline repeats its first point at the end, so the last pair closes the loop.
            /// Example: (0,0), (1,0), (1,1), (0,1), (0,0) sums to 2, which is positive, so it
            /// counts as counter-clockwise.
            /// </summary>
            private static bool IsCounterClockwise(Polyline polyline)
            {
                double signedArea = 0;
                for (int i = 0; i < polyline.Count - 1; i++)
                {
                    var current = polyline[i];
                    var next = polyline[i + 1];
                    signedArea += current.X * next.Y - next.X * current.Y;
                }
                return signedArea > 0;
            }

            private static Polyline ReversePolyline(Polyline polyline)
            {
                // A copy is reversed, leaving the caller's polyline unchanged.
                var reversed = new Polyline(polyline);
                reversed.Reverse();
                return reversed;
            }

            /// <summary>
            /// Projects every classifier line onto each bound edge and cuts the edge into typed
            /// pieces; the pieces of all edges, in edge order, form the returned array. Example on
            /// an edge 1000 long: entrance span 0.2 to 0.5 and outer span 0.4 to 0.9 give cuts 0,
            /// 0.2, 0.4, 0.5, 0.9, 1; the midpoints classify as simple, entrance, entrance, outer,
            /// simple, and merging yields simple 0-0.2, entrance 0.2-0.5, outer 0.5-0.9, simple
            /// 0.9-1.
            /// </summary>
            private AdjacentSegment[] ClassifySegments(Polyline boundsPolyline)
            {
                var segments = new List<AdjacentSegment>();

                var classified = new List<(Line Line, SegmentClassification Kind)>();
                // The counts are of curves, not of lines, and feed the no-match warnings at the
                // end.
                int entranceCurveCount = AddClassified(entranceSegmentsInput, SegmentClassification.Entrance, classified);
                int outerCurveCount = AddClassified(outerSegmentsInput, SegmentClassification.Outer, classified);

                GrasshopperHelper.Debug(
                    $"GeneratePlan: classifying {boundsPolyline.Count - 1} bound edges with {entranceCurveCount} entrance curves and {outerCurveCount} outer curves");

                // The coincidence tolerance scales with the model's absolute tolerance, with a floor of 0.001.
                double coincideTol = Math.Max(RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001, 0.001) * CollinearityToleranceMm;

                int entranceSegmentCount = 0;
                int outerSegmentCount = 0;
                int simpleSegmentCount = 0;

                // Count - 1 edges because the closed polyline repeats its first vertex at the end.
                for (int i = 0; i < boundsPolyline.Count - 1; i++)
                {
                    var start = boundsPolyline[i];
                    var end = boundsPolyline[i + 1];
                    var edge = new Line(start, end);
                    double edgeLen = edge.Length;

                    // Each classifier line is projected onto this edge as an interval in the edge's
                    // (start->end) parameter, so one curve along several edges contributes to each of them.
                    var spans = new List<(double T0, double T1, SegmentClassification Kind)>();
                    // Each classifier line is tested against this edge on its own; a line that
                    // fails any projection test adds no span.
                    foreach (var (line, kind) in classified)
                    {
                        // coincideTol is the model tolerance times 10, at least 0.01: a tolerance
                        // of 0.01 gives 0.1, a missing document gives 0.01. The projection then
                        // uses the larger of this and CollinearityToleranceMm for its endpoint
                        // check.
                        if (TryProjectClassifierOntoEdge(line, start, end, coincideTol, out double t0, out double t1))
                            spans.Add((t0, t1, kind));
                    }

                    List<(double T0, double T1, SegmentClassification Kind)> cuts;
                    // An edge no classifier touches is sent whole as one simple segment.
                    if (spans.Count == 0)
                    {
                        cuts = new List<(double, double, SegmentClassification)> { (0.0, 1.0, SegmentClassification.Simple) };
                    }
                    else
                    {
                        // Snap span ends lying within one model unit of an edge end onto that end.
                        double absTolFrac = edgeLen > RhinoMath.ZeroTolerance ? 1.0 / edgeLen : 0.0;
                        // absTolFrac is one model unit as a fraction of the edge: on an edge 1000
                        // long it is 0.001, so a span starting at 0.0005 is snapped to 0 and one
                        // ending at 0.9995 to 1.
                        for (int k = 0; k < spans.Count; k++)
                        {
                            double ct0 = spans[k].T0;
                            double ct1 = spans[k].T1;
                            if (ct0 < absTolFrac) ct0 = 0.0;
                            if (ct1 > 1.0 - absTolFrac) ct1 = 1.0;
                            spans[k] = (ct0, ct1, spans[k].Kind);
                        }

                        /*
                         * Cut at every classifier end, open an interval between consecutive cuts, and classify
                         * each interval by the spans covering its midpoint: Entrance over Outer over Simple.
                         * Neighbouring intervals of the same kind are merged.
                         */
                        var cutPoints = new List<double> { 0.0, 1.0 };
                        // Edge ends 0 and 1 are always cuts, so the pieces cover the whole edge
                        // with no gaps.
                        foreach (var span in spans)
                        {
                            cutPoints.Add(span.T0);
                            cutPoints.Add(span.T1);
                        }
                        cutPoints.Sort();

                        // After sorting, a cut is kept only if it lies more than CutPointEpsilon
                        // beyond the last kept one.
                        var boundaryList = new List<double>();
                        foreach (double cp in cutPoints)
                            if (boundaryList.Count == 0 || cp - boundaryList[boundaryList.Count - 1] > CutPointEpsilon)
                                boundaryList.Add(cp);

                        cuts = new List<(double, double, SegmentClassification)>();
                        for (int k = 0; k + 1 < boundaryList.Count; k++)
                        {
                            // No span end lies strictly between two consecutive cuts, so the kind
                            // at the midpoint holds for the whole interval.
                            double mid = (boundaryList[k] + boundaryList[k + 1]) * 0.5;
                            var kind = KindAtParam(mid, spans);

                            // Extending the previous piece instead of adding one merges same-kind
                            // neighbours, so two touching entrance spans become one entrance
                            // segment.
                            if (cuts.Count > 0 && cuts[cuts.Count - 1].Kind == kind)
                                cuts[cuts.Count - 1] = (cuts[cuts.Count - 1].T0, boundaryList[k + 1], kind);
                            else
                                cuts.Add((boundaryList[k], boundaryList[k + 1], kind));
                        }

                        // Merge sub-millimetre slivers into a neighbour — they arise from float noise, not intent.
                        for (int k = 0; k < cuts.Count; k++)
                        {
                            double len = (cuts[k].T1 - cuts[k].T0) * edgeLen;
                            if (len >= MinSliverLength) continue;
                            // A short piece is absorbed by the one before it, which keeps its own
                            // kind; a short first piece is absorbed by the next one; a lone piece
                            // on a very short edge is kept. k-- after RemoveAt re-examines the
                            // same index, which now holds the following piece.
                            if (k > 0)
                            {
                                cuts[k - 1] = (cuts[k - 1].T0, cuts[k].T1, cuts[k - 1].Kind);
                                cuts.RemoveAt(k--);
                            }
                            else if (cuts.Count > 1)
                            {
                                cuts[k + 1] = (cuts[k].T0, cuts[k + 1].T1, cuts[k + 1].Kind);
                                cuts.RemoveAt(k--);
                            }
                        }
                    }

                    // Parameters become points on the edge, so each segment runs in the bounds'
                    // clockwise direction.
                    foreach (var (t0, t1, kind) in cuts)
                    {
                        var a = edge.PointAt(t0);
                        var b = edge.PointAt(t1);
                        segments.Add(MakeSegment(a, b, kind));

                        if (kind == SegmentClassification.Entrance)
                            entranceSegmentCount++;
                        else if (kind == SegmentClassification.Outer)
                            outerSegmentCount++;
                        else
                            simpleSegmentCount++;
                    }

                    GrasshopperHelper.Debug(
                        $"GeneratePlan: edge[{i}] ({start.X:F1},{start.Y:F1})->({end.X:F1},{end.Y:F1}) -> {cuts.Count} segment(s)");
                }

                GrasshopperHelper.Debug(
                    $"GeneratePlan: edges={boundsPolyline.Count - 1} -> segments={segments.Count} (entrance={entranceSegmentCount}, outer={outerSegmentCount}, simple={simpleSegmentCount})");

                // A classifier that matched no edge is reported rather than dropped silently.
                if (entranceCurveCount > 0 && entranceSegmentCount == 0)
                    AddError($"{entranceCurveCount} entrance curve(s) supplied but none matched a bound edge — entrance hint NOT sent. Check the curve lies along a boundary edge.", GH_RuntimeMessageLevel.Warning);
                if (outerCurveCount > 0 && outerSegmentCount == 0)
                    AddError($"{outerCurveCount} outer curve(s) supplied but none matched a bound edge — outer hint NOT sent.", GH_RuntimeMessageLevel.Warning);

                return segments.ToArray();
            }

            /*
             * A polyline curve is split into its line segments, so one classifier drawn across several bound edges
             * is matched edge by edge. Any other curve becomes the straight line between its ends.
             */
            private static IEnumerable<Line> CurveToLines(Curve curve)
            {
                // A closed curve that is not a polyline has coincident ends, so its single line
                // has zero length and is later rejected by the projection.
                if (curve.TryGetPolyline(out var polyline) && polyline.Count >= 2)
                    return polyline.GetSegments();

                return new[] { new Line(curve.PointAtStart, curve.PointAtEnd) };
            }

            /// <summary>
            /// Interval ends are inclusive, so a parameter on a span boundary counts as covered;
            /// Entrance returns at once, and Outer wins only when no entrance span covers t.
            /// </summary>
            private static SegmentClassification KindAtParam(double t, List<(double T0, double T1, SegmentClassification Kind)> intervals)
            {
                bool seenOuter = false;
                foreach (var interval in intervals)
                {
                    if (t < interval.T0 || t > interval.T1) continue;
                    if (interval.Kind == SegmentClassification.Entrance) return SegmentClassification.Entrance;
                    if (interval.Kind == SegmentClassification.Outer) seenOuter = true;
                }
                return seenOuter ? SegmentClassification.Outer : SegmentClassification.Simple;
            }

            /// <summary>
            /// Files every line of each input curve under its classification. Counts a curve once, not once per
            /// segment it splits into, so the warning still reads "N entrance curve(s)".
            /// </summary>
            private static int AddClassified(List<Curve> curves, SegmentClassification kind, List<(Line Line, SegmentClassification Kind)> classified)
            {
                int count = 0;
                foreach (var curve in curves)
                {
                    if (curve == null) continue;
                    foreach (var line in CurveToLines(curve)) classified.Add((line, kind));
                    count++;
                }
                return count;
            }

            /// <summary>
            /// Any kind other than Entrance or Outer maps to a simple segment.
            /// </summary>
            private static AdjacentSegment MakeSegment(Point3d from, Point3d to, SegmentClassification kind)
            {
                double[] fromArray = { from.X, from.Y, from.Z };
                double[] toArray = { to.X, to.Y, to.Z };

                switch (kind)
                {
                    case SegmentClassification.Entrance:
                        return AdjacentSegment.Entrance(fromArray, toArray);
                    case SegmentClassification.Outer:
                        return AdjacentSegment.Outer(fromArray, toArray);
                    default:
                        return AdjacentSegment.Simple(fromArray, toArray);
                }
            }

            /// <summary>
            /// Projects a classifier line onto a bound edge (from->to) as a parameter interval in edge-param
            /// space. Both ends are dotted with the same unit direction, so the interval comes out in a fixed
            /// order whatever way the classifier was drawn.
            /// </summary>
            private static bool TryProjectClassifierOntoEdge(Line classify, Point3d from, Point3d to, double tol,
                out double t0, out double t1)
            {
                // Outputs are zeroed first so every false return leaves them at 0.
                t0 = 0.0;
                t1 = 0.0;
                var edge = new Line(from, to);
                double edgeLength = edge.Length;
                // A zero-length edge has no direction and matches nothing.
                if (edgeLength < RhinoMath.ZeroTolerance) return false;
                var u = edge.Direction / edgeLength;

                var cs = classify.From;
                var ce = classify.To;
                // The endpoint limit is never below CollinearityToleranceMm, 10 model units;
                // DistanceTo with false measures to the infinite line through the edge, so ends
                // beyond the edge still pass here and are clipped below.
                double coincide = Math.Max(tol, CollinearityToleranceMm);
                if (edge.DistanceTo(cs, false) > coincide) return false;
                if (edge.DistanceTo(ce, false) > coincide) return false;

                var classifierVector = ce - cs;
                double classifierLength = classifierVector.Length;
                if (classifierLength < RhinoMath.ZeroTolerance) return false;
                var cdir = classifierVector / classifierLength;
                // The XY cross product of two unit vectors is the sine of the angle between them,
                // so the 0.02 floor accepts about 1.15 degrees off the edge; a classifier drawn
                // the opposite way also gives a value near 0 and passes.
                double cross = u.X * cdir.Y - u.Y * cdir.X;
                if (Math.Abs(cross) > Math.Max(0.02, tol / edgeLength)) return false;

                // The same unit direction is dotted with both ends, so the pair comes out in a fixed order whatever
                // the drawn winding.
                double a = (cs - from) * u / edgeLength;
                double b = (ce - from) * u / edgeLength;
                // Clamping to 0..1 keeps only the part lying on this edge. Example: on an edge
                // 1000 long, a classifier from -200 to 300 along it gives a = -0.2 and b = 0.3, so
                // lo = 0 and hi = 0.3.
                double lo = Math.Max(0.0, Math.Min(a, b));
                double hi = Math.Min(1.0, Math.Max(a, b));
                double overlap = (hi - lo) * edgeLength;
                if (overlap <= 0.0) return false;

                // An interval is taken only when the overlap covers at least half of whichever is shorter,
                // the classifier or the edge.
                double shorter = Math.Min(classifierLength, edgeLength);
                // Example: a classifier 500 long overlapping 300 of a 1000 edge passes, since 300
                // is at least half of 500; an overlap of 200 would be rejected.
                if (overlap < MinOverlapFraction * shorter) return false;

                t0 = lo;
                t1 = hi;
                return true;
            }
        }
    }
}
