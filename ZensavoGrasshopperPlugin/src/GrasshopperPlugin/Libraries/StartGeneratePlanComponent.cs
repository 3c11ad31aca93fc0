/*
 * Reads a bounds curve, optional entrance and outer segment curves and filter settings in a
 * Grasshopper async worker, builds a generate-plan request from them, and submits it through
 * SyncHelper. GetData copies the inputs into the worker. DoWork submits only when Send has just
 * turned on. SetData publishes the job id, status and collected errors stored on the parent
 * component. The bounds are reduced to a closed clockwise polyline, and each edge is tagged
 * Entrance, Outer or Simple by testing it against the chord of each input curve. State that must
 * outlive one solve is kept on the component, because Duplicate returns a fresh worker with
 * default fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using Zensavo;
using EvnoLio;
using Zensavo.GrasshopperPlugin;
using GrasshopperAsyncComponent;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace GrasshopperPlugin.Libraries
{
    /// <summary>
    /// Submits a generate-plan job built from a closed bounds curve and optional
    /// entrance/outer segment classifications. The job is submitted once on the
    /// false->true transition of Send; the last job id and status stay on the
    /// outputs afterwards.
    /// </summary>
    public class StartGeneratePlanComponent : GH_AsyncComponent
    {
        /// <summary>
        /// Send value seen by the previous DoWork. Comparing against it detects the false-to-true
        /// edge, and a cancelled submission resets it to false.
        /// </summary>
        internal bool LastSend;
        /// <summary>
        /// Job id and status from the last completed submission. They are left untouched when Send
        /// is off or a submission throws, so the outputs keep showing the previous job.
        /// </summary>
        internal string LastJobId;
        internal string LastStatus;

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this id, so changing it
        /// breaks existing files.
        /// </summary>
        public override Guid ComponentGuid => new Guid("E5C9A1F2-7B83-4A6E-9D2C-5F8E3B1A4C7D");
        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Zensavo.EmbeddedResources.plan_library.png");

        public StartGeneratePlanComponent()
            : base(
                "Start Generate Plan",
                "Start Gen Plan",
                "Submit a generate-plan job to Zensavo using a closed bounds curve and optional entrance/outer segment classifications.",
                "Zensavo",
                ZensavoCategories.Libraries.ToString())
        {
            // Template worker; Duplicate produces new worker instances from it.
            BaseWorker = new StartGeneratePlanWorker(this);
        }

        // === Parameter registration ===

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // Parameters are looked up by these name strings in both GetData and SetData, so
            // registration and access must use the same fields.
            pManager.AddCurveParameter(boundsName, "B",
                "Closed planar boundary curve for the unit", GH_ParamAccess.item);

            pManager.AddCurveParameter(entranceSegmentsName, "ES",
                "Bound segments classified as entrances", GH_ParamAccess.list);

            pManager.AddCurveParameter(outerSegmentsName, "OS",
                "Bound segments classified as outer (facade) walls", GH_ParamAccess.list);

            pManager.AddTextParameter(organizationName, "O",
                "Organization name (optional). Restricts generation to templates owned by this organization.", GH_ParamAccess.item);

            pManager.AddTextParameter(templateIdsName, "TID",
                "Plan template IDs to constrain matching against",
                GH_ParamAccess.list);

            pManager.AddTextParameter(visibilityName, "V",
                "Template visibility filter: 'public' (default) or 'private'",
                GH_ParamAccess.item);

            pManager.AddNumberParameter(minSegmentLengthName, "MSL",
                "Minimum segment length in mm (default 500)", GH_ParamAccess.item);

            pManager.AddBooleanParameter(sendName, "S",
                "Set to true to submit a job (fires once on the false->true transition; output is preserved when set back to false)",
                GH_ParamAccess.item);

            // Every input except Bounds is optional, and BuildRequest reports its own error when
            // Bounds is null.
            Params.Input[Params.IndexOfInputParam(entranceSegmentsName)].Optional = true;
            Params.Input[Params.IndexOfInputParam(outerSegmentsName)].Optional = true;
            Params.Input[Params.IndexOfInputParam(organizationName)].Optional = true;
            Params.Input[Params.IndexOfInputParam(templateIdsName)].Optional = true;
            Params.Input[Params.IndexOfInputParam(visibilityName)].Optional = true;
            Params.Input[Params.IndexOfInputParam(minSegmentLengthName)].Optional = true;
            Params.Input[Params.IndexOfInputParam(sendName)].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // Both outputs are filled from the component's stored fields rather than from the
            // worker, so they persist across non-submitting solves.
            pManager.AddTextParameter(jobIdOutName, "JID",
                "Job ID. Feed into Fetch Generate Plan Results.",
                GH_ParamAccess.item);
            pManager.AddTextParameter(statusOutName, "St",
                "Initial job status (typically 'pending')", GH_ParamAccess.item);
        }

        // === Shared parameter names (used by the worker's GetData/SetData) ===
        private static readonly string boundsName = "Bounds";
        /// <summary>
        /// Each name is used for registration, the Optional lookups and the worker's data access.
        /// </summary>
        private static readonly string entranceSegmentsName = "Entrance Segments";
        private static readonly string outerSegmentsName = "Outer Segments";
        private static readonly string organizationName = "Organization";
        private static readonly string templateIdsName = "Template IDs";
        private static readonly string visibilityName = "Visibility";
        private static readonly string minSegmentLengthName = "Min Segment Length";
        private static readonly string sendName = "Send";
        private static readonly string jobIdOutName = "Job ID";
        private static readonly string statusOutName = "Status";

        // ============================================================
        // Worker
        // ============================================================

        private class StartGeneratePlanWorker : WorkerInstance
        {
            // Inputs
            private Curve boundsInput;
            /// <summary>
            /// When an input gives no value, GetData leaves the field as is, so these initial
            /// values act as defaults on a fresh worker.
            /// </summary>
            private string organizationInput;
            private bool send;
            private readonly List<Curve> entranceSegmentsInput = new List<Curve>();
            private readonly List<Curve> outerSegmentsInput = new List<Curve>();
            private readonly List<string> templateIdsInput = new List<string>();
            /// <summary>
            /// Fallbacks used when Visibility or Min Segment Length is not supplied; BuildRequest
            /// reapplies them for empty or non-positive values.
            /// </summary>
            private string visibilityInput = "public";
            private double minSegmentLengthInput = 500.0;

            public StartGeneratePlanWorker(GH_Component parent) : base(parent) { }

            public override WorkerInstance Duplicate() => new StartGeneratePlanWorker(Parent);

            public override void GetData(IGH_DataAccess DA, GH_ComponentParamServer Params)
            {
                DA.GetData(StartGeneratePlanComponent.boundsName, ref boundsInput);

                // The lists are cleared before filling so entries from an earlier GetData on this
                // worker are not kept.
                entranceSegmentsInput.Clear();
                outerSegmentsInput.Clear();
                templateIdsInput.Clear();
                DA.GetDataList(StartGeneratePlanComponent.entranceSegmentsName, entranceSegmentsInput);
                DA.GetDataList(StartGeneratePlanComponent.outerSegmentsName, outerSegmentsInput);
                DA.GetData(StartGeneratePlanComponent.organizationName, ref organizationInput);
                DA.GetDataList(StartGeneratePlanComponent.templateIdsName, templateIdsInput);
                DA.GetData(StartGeneratePlanComponent.visibilityName, ref visibilityInput);
                DA.GetData(StartGeneratePlanComponent.minSegmentLengthName, ref minSegmentLengthInput);
                // Send stays false when unconnected, so an unwired Send never submits.
                DA.GetData(StartGeneratePlanComponent.sendName, ref send);
            }

            public override void DoWork(Action<string, double> ReportProgress, Action<string> Done)
            {
                var comp = Parent as StartGeneratePlanComponent;

                // Submit only on the false->true transition of Send.
                bool lastSend = comp != null && comp.LastSend;
                // The current value is recorded before the decision, so every solve updates the
                // edge detector. For example, Send values false, true, true, false, true submit
                // only on the second and fifth solves.
                if (comp != null)
                    comp.LastSend = send;

                // Returning here leaves LastJobId and LastStatus unchanged, so SetData still
                // outputs the earlier job.
                if (!send || lastSend)
                {
                    Done(send ? "StartGeneratePlan: already submitted" : "StartGeneratePlan: not sent");
                    return;
                }

                // Errors are cleared only on an actual submission attempt, so messages from the
                // last attempt keep appearing on later non-submitting solves.
                comp?.Errors.Clear();

                try
                {
                    // A null request means BuildRequest has already recorded the reason with
                    // AddError.
                    var request = BuildRequest();
                    if (request == null)
                    {
                        Done("StartGeneratePlan: invalid input");
                        return;
                    }

                    // The worker thread blocks on the service call. If the token is cancelled,
                    // Wait throws OperationCanceledException. If the task faults, Wait throws an
                    // AggregateException, which the general catch handles.
                    var startTask = SyncHelper.StartGeneratePlan(request, RhinoHelper.PluginConfig);
                    startTask.Wait(CancellationToken);
                    var job = startTask.Result;
                    if (comp != null)
                    {
                        // A null job leaves both outputs null.
                        comp.LastJobId = job?.Id;
                        comp.LastStatus = job?.Status;
                    }
                    GrasshopperHelper.Debug("StartGeneratePlan submitted, jobId=" + job?.Id + " status=" + job?.Status);
                }
                catch (OperationCanceledException)
                {
                    // A cancelled submission gives no job to show, so the next solve with Send still true
                    // submits again.
                    if (comp != null)
                        comp.LastSend = false;
                    GrasshopperHelper.Debug("StartGeneratePlan: cancelled");
                    Done("StartGeneratePlan: cancelled");
                    return;
                }
                catch (Exception ex)
                {
                    // The full exception text becomes a runtime error through Errors, which
                    // SetData replays.
                    comp?.AddError(ex.ToString(), GH_RuntimeMessageLevel.Error);
                    GrasshopperHelper.WriteError("StartGeneratePlan error: " + ex);
                    Logging.CaptureException(ex);
                }

                Done("StartGeneratePlan: submitted");
            }

            public override void SetData(IGH_DataAccess DA)
            {
                var comp = Parent as StartGeneratePlanComponent;
                if (comp != null)
                {
                    // Errors collected during DoWork and BuildRequest are turned into runtime
                    // messages here, on the SetData side of the async run.
                    foreach (var (msg, level) in comp.Errors)
                        comp.AddRuntimeMessage(level, msg);
                }

                // The outputs come from the component, not the worker, so they show the last
                // successful job even when this run did nothing.
                DA.SetData(StartGeneratePlanComponent.jobIdOutName, comp?.LastJobId);
                DA.SetData(StartGeneratePlanComponent.statusOutName, comp?.LastStatus);
            }

            private GeneratePlan BuildRequest()
            {
                var comp = Parent as StartGeneratePlanComponent;

                if (boundsInput == null)
                {
                    comp?.AddError("Bounds curve is required", GH_RuntimeMessageLevel.Error);
                    return null;
                }

                // TryGetPolyline succeeds only for curves made of straight segments, so arcs or
                // freeform curves produce null and the error below.
                var boundsPolyline = ToPolyline(boundsInput);
                // In a closed polyline the first point is repeated at the end, so fewer than three
                // points cannot enclose an area.
                if (boundsPolyline == null || boundsPolyline.Count < 3)
                {
                    comp?.AddError("Bounds must be a closed polyline", GH_RuntimeMessageLevel.Error);
                    return null;
                }
                if (!boundsPolyline.IsClosed)
                {
                    comp?.AddError("Bounds polyline must be closed", GH_RuntimeMessageLevel.Error);
                    return null;
                }

                // The bounds are normalised to clockwise order, so the edges sent in
                // AdjacentSegments always run clockwise.
                if (IsCounterClockwise(boundsPolyline))
                    boundsPolyline = ReversePolyline(boundsPolyline);

                var poly = new EvnoLio.Geometry.Polygon((EvnoLio.Geometry.Polyline)GeometryHelper.ToZensavoGeometry(boundsPolyline));
                // Classification uses the reoriented polyline, so each segment's from/to matches
                // the polygon's edge direction.
                var adjacent = ClassifySegments(boundsPolyline);

                var req = new GeneratePlan
                {
                    Params = new GeneratePlanParams
                    {
                        Bounds = poly,
                        AdjacentSegments = adjacent,
                        MinSegmentLength = minSegmentLengthInput > 0 ? minSegmentLengthInput : 500.0,
                        TemplateIds = templateIdsInput.Where(id => !string.IsNullOrEmpty(id)).ToArray(),
                        Visibility = string.IsNullOrEmpty(visibilityInput) ? "public" : visibilityInput
                    }
                };

                // The organization name is resolved to an id synchronously. Cancellation here
                // throws out of BuildRequest into DoWork's cancel handler.
                if (!string.IsNullOrEmpty(organizationInput))
                {
                    var orgTask = SyncHelper.GetOrganizationId(organizationInput, RhinoHelper.PluginConfig);
                    orgTask.Wait(CancellationToken);
                    req.OrgId = orgTask.Result;
                }

                return req;
            }

            // === Geometry helpers ===

            private static Polyline ToPolyline(Curve curve)
            {
                // A null return tells BuildRequest the curve is not a polyline.
                if (curve.TryGetPolyline(out var polyline))
                    return polyline;
                return null;
            }

            /// <summary>
            /// Shoelace sum over consecutive vertex pairs using X and Y only; the closing edge is
            /// included because the last point equals the first. For (0,0),(1,0),(1,1),(0,1),(0,0)
            /// the terms are 0, 1, 1, 0, giving 2 &gt; 0, so the polygon is counter-clockwise.
            /// </summary>
            private static bool IsCounterClockwise(Polyline polyline)
            {
                double sum = 0.0;
                for (int i = 0; i < polyline.Count - 1; i++)
                {
                    var p1 = polyline[i];
                    var p2 = polyline[i + 1];
                    sum += p1.X * p2.Y - p2.X * p1.Y;
                }
                return sum > 0;
            }

            private static Polyline ReversePolyline(Polyline polyline)
            {
                // Reversal is done on a copy, so the polyline passed in keeps its order.
                var reversed = new Polyline(polyline);
                reversed.Reverse();
                return reversed;
            }

            private AdjacentSegment[] ClassifySegments(Polyline boundsPolyline)
            {
                var segments = new List<AdjacentSegment>();

                // Entrance curves are added before outer curves, and MatchSegmentKind returns the
                // first hit, so an edge matching both kinds becomes Entrance.
                var classified = new List<(Line line, SegmentClassification kind)>();
                int entranceCount = 0, outerCount = 0;
                foreach (var c in entranceSegmentsInput)
                {
                    if (c == null) continue;
                    classified.Add((CurveToLine(c), SegmentClassification.Entrance));
                    entranceCount++;
                }
                foreach (var c in outerSegmentsInput)
                {
                    if (c == null) continue;
                    classified.Add((CurveToLine(c), SegmentClassification.Outer));
                    outerCount++;
                }

                GrasshopperHelper.Debug($"StartGeneratePlan: classifying {boundsPolyline.Count - 1} bound edges with {entranceCount} entrance curves and {outerCount} outer curves");

                var doc = Rhino.RhinoDoc.ActiveDoc;
                // Tolerance is ten times the larger of the document tolerance and 0.001. A
                // document tolerance of 0.01 gives 0.1, and no active document gives 0.01.
                var tol = Math.Max(doc?.ModelAbsoluteTolerance ?? 1e-3, 1e-3) * 10.0;

                // Count-1 edges cover the whole closed loop, including the closing edge back to
                // the first point.
                for (int i = 0; i < boundsPolyline.Count - 1; i++)
                {
                    var a = boundsPolyline[i];
                    var b = boundsPolyline[i + 1];
                    var kind = MatchSegmentKind(a, b, classified, tol);

                    GrasshopperHelper.Debug($"StartGeneratePlan: edge[{i}] ({a.X:F1},{a.Y:F1})->({b.X:F1},{b.Y:F1}) -> {kind}");

                    // Coordinates are passed as plain [x, y, z] arrays to the AdjacentSegment
                    // factories.
                    var from = new[] { a.X, a.Y, a.Z };
                    var to = new[] { b.X, b.Y, b.Z };
                    switch (kind)
                    {
                        case SegmentClassification.Entrance:
                            segments.Add(AdjacentSegment.Entrance(from, to));
                            break;
                        case SegmentClassification.Outer:
                            segments.Add(AdjacentSegment.Outer(from, to));
                            break;
                        default:
                            segments.Add(AdjacentSegment.Simple(from, to));
                            break;
                    }
                }

                return segments.ToArray();
            }

            /// <summary>
            /// Only the endpoints are kept, so a curved or multi-segment input is matched as its
            /// straight chord.
            /// </summary>
            private static Line CurveToLine(Curve curve)
            {
                var start = curve.PointAtStart;
                var end = curve.PointAtEnd;
                return new Line(start, end);
            }

            /// <summary>
            /// Returns the kind of the first classified line that covers the edge, or Simple when
            /// none does.
            /// </summary>
            private static SegmentClassification MatchSegmentKind(
                Point3d boundsStart,
                Point3d boundsEnd,
                List<(Line line, SegmentClassification kind)> classified,
                double tol)
            {
                foreach (var entry in classified)
                {
                    if (LineCoversEdge(entry.line, boundsStart, boundsEnd, tol))
                        return entry.kind;
                }
                return SegmentClassification.Simple;
            }

            /// <summary>
            /// ClosestPoint with true limits the search to the finite segment, and an edge is
            /// covered when both of its ends lie within tol of the segment. For a line from (0,0)
            /// to (10,0), the edge (2,0)-(5,0) is covered, but (2,0)-(12,0) is not, because (12,0)
            /// is 2 away from (10,0).
            /// </summary>
            private static bool LineCoversEdge(Line classifyLine, Point3d a, Point3d b, double tol)
            {
                var pA = classifyLine.ClosestPoint(a, true);
                var pB = classifyLine.ClosestPoint(b, true);
                return pA.DistanceTo(a) < tol && pB.DistanceTo(b) < tol;
            }

            /// <summary>
            /// Simple is the result for edges no input curve covers, and it is sent with
            /// AdjacentSegment.Simple.
            /// </summary>
            private enum SegmentClassification
            {
                Simple,
                Entrance,
                Outer
            }
        }
    }
}
