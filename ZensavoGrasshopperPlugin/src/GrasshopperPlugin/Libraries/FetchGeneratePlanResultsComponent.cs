/*
 * Polls a remote generate-plan job from a Grasshopper async component and, once it ends, turns its
 * results into parallel output lists. GetData reads and normalises the Job ID, limit and scope
 * into a worker. DoWork runs PollUntilTerminal, which queries the job every second and backs off
 * on failures; on success it calls FetchAndPopulateResults, which lists results for the chosen
 * scope and fetches full details for entries that lack a template. SetData then replays the
 * component's collected messages and writes every list, with entries at the same index describing
 * the same result. The worker's CancellationToken is honoured at each blocking wait.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using Zensavo;
using EvnoLio;
using Zensavo.GrasshopperPlugin;
using Grasshopper.Kernel;
using Newtonsoft.Json;
using GrasshopperAsyncComponent;

namespace GrasshopperPlugin.Libraries
{
    /// <summary>
    /// Async Grasshopper component whose polling and fetching run inside the nested worker, so the
    /// long network waits happen in DoWork rather than during the component's own solve.
    /// </summary>
    public class FetchGeneratePlanResultsComponent : GH_AsyncComponent
    {
        /// <summary>
        /// Grasshopper uses this GUID to recognise the component in saved definitions, so it must
        /// stay fixed once released.
        /// </summary>
        public override Guid ComponentGuid => new Guid("B2D8F4C3-91A6-4E7B-83C5-6F1D9A2E5B8A");
        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource(@"Zensavo.EmbeddedResources.plan_library.png");

        /// <summary>
        /// Normal delay between polls while the job answers successfully.
        /// </summary>
        private const int PollIntervalMs = 1000;
        /// <summary>
        /// Number of failed polls in a row that ends polling with an exception.
        /// </summary>
        private const int MaxConsecutiveErrors = 5;
        /// <summary>
        /// Upper bound on the backoff delay after failed polls.
        /// </summary>
        private const int MaxBackoffMs = 30000;
        /// <summary>
        /// Total wall-clock budget for polling, measured from the first poll attempt.
        /// </summary>
        private const int MaxPollDurationMs = 1_800_000; // 30 minutes
        /// <summary>
        /// Largest result count that may be requested; larger inputs are clamped to it.
        /// </summary>
        private const int MaxLimit = 256;

        public FetchGeneratePlanResultsComponent()
          : base("Fetch Generate Plan Results", "Fetch Gen Plan",
              "Polls a generate-plan job until completion, then outputs all generated plan templates with scores and counts.",
              "Zensavo", ZensavoCategories.Libraries.ToString())
        {
            // The component delegates all work to this worker instance, and the framework obtains
            // further workers from it through Duplicate.
            BaseWorker = new FetchGeneratePlanResultsWorker(this);
        }

        /// <summary>
        /// These names both register the parameters and look them up in GetData and SetData, so a
        /// rename changes both sides together.
        /// </summary>
        static string jobIdInName = "Job ID";
        static string limitInName = "Limit";
        static string scopeInName = "Scope";

        static string planTemplatesOutName = "Plan Templates";
        static string resultIdsOutName = "Result IDs";
        static string bedroomCountsOutName = "Bedroom Counts";
        static string bathroomCountsOutName = "Bathroom Counts";
        static string combinedScoresOutName = "Combined Scores";
        static string adaptivityScoresOutName = "Adaptivity Scores";
        static string daylightEfficiencyOutName = "Daylight Efficiency";
        static string spaceEfficiencyOutName = "Space Efficiency";
        static string co2EfficiencyOutName = "CO2 Efficiency";
        static string statusOutName = "Status";
        static string progressOutName = "Progress";

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter(jobIdInName, "JID",
                "Job ID returned from Start Generate Plan",
                GH_ParamAccess.item);
            pManager.AddIntegerParameter(limitInName, "L",
                "Maximum number of results to return, ordered by combined score descending. Default 16.",
                GH_ParamAccess.item);
            pManager.AddTextParameter(scopeInName, "Sc",
                "Result scope: 'zensavo' (public templates, default), 'organization' (current org from Zensavo panel), or 'user' (your own templates).",
                GH_ParamAccess.item);

            // Limit and Scope are optional, so the component solves without them and the worker's
            // field defaults are used instead.
            Params.Input[Params.IndexOfInputParam(limitInName)].Optional = true;
            Params.Input[Params.IndexOfInputParam(scopeInName)].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter(planTemplatesOutName, "PT",
                "Generated plan templates as JSON (one per result)",
                GH_ParamAccess.list);
            pManager.AddTextParameter(resultIdsOutName, "RID",
                "Result IDs",
                GH_ParamAccess.list);
            pManager.AddIntegerParameter(bedroomCountsOutName, "BR",
                "Bedroom count per result",
                GH_ParamAccess.list);
            pManager.AddIntegerParameter(bathroomCountsOutName, "BA",
                "Bathroom count per result",
                GH_ParamAccess.list);
            pManager.AddNumberParameter(combinedScoresOutName, "CS",
                "Combined score per result",
                GH_ParamAccess.list);
            pManager.AddNumberParameter(adaptivityScoresOutName, "AS",
                "Adaptivity score per result",
                GH_ParamAccess.list);
            pManager.AddNumberParameter(daylightEfficiencyOutName, "DE",
                "Daylight efficiency per result",
                GH_ParamAccess.list);
            pManager.AddNumberParameter(spaceEfficiencyOutName, "SE",
                "Space efficiency per result",
                GH_ParamAccess.list);
            pManager.AddNumberParameter(co2EfficiencyOutName, "CO2",
                "CO2 efficiency per result",
                GH_ParamAccess.list);
            pManager.AddTextParameter(statusOutName, "St",
                "Final job status (succeeded/failed)",
                GH_ParamAccess.item);
            pManager.AddNumberParameter(progressOutName, "Pr",
                "Final job progress (0..1)",
                GH_ParamAccess.item);
        }

        private class FetchGeneratePlanResultsWorker : WorkerInstance
        {
            /// <summary>
            /// Stays null when no Job ID is connected, which sends DoWork down the waiting path.
            /// </summary>
            string jobIdInput;
            int limitInput = 16;
            string scopeInput = "zensavo";
            /// <summary>
            /// Set in GetData but reported in DoWork, because DoWork clears the component's Errors
            /// before it adds any warnings.
            /// </summary>
            bool limitClamped = false;

            // Outputs
            List<string> planTemplatesOutput = new List<string>();
            List<string> resultIdsOutput = new List<string>();
            List<int> bedroomCountsOutput = new List<int>();
            List<int> bathroomCountsOutput = new List<int>();
            List<double> combinedScoresOutput = new List<double>();
            List<double> adaptivityScoresOutput = new List<double>();
            List<double> daylightEfficiencyOutput = new List<double>();
            List<double> spaceEfficiencyOutput = new List<double>();
            List<double> co2EfficiencyOutput = new List<double>();
            string statusOutput = null;
            double progressOutput = 0.0;

            public FetchGeneratePlanResultsWorker(GH_Component parent) : base(parent) { }

            /// <summary>
            /// Each run gets a fresh worker, so the field defaults (limit 16, scope "zensavo") apply
            /// whenever an optional input has no data.
            /// </summary>
            public override WorkerInstance Duplicate() => new FetchGeneratePlanResultsWorker(Parent);

            /// <summary>
            /// Runs before DoWork and only normalises inputs; nothing here touches the network.
            /// </summary>
            public override void GetData(IGH_DataAccess DA, GH_ComponentParamServer Params)
            {
                DA.GetData(jobIdInName, ref jobIdInput);
                DA.GetData(limitInName, ref limitInput);
                // Zero or negative limits fall back to 16, for example -3 becomes 16.
                if (limitInput <= 0) limitInput = 16;
                // A limit of 300 becomes 256 and sets limitClamped, so DoWork can issue the
                // warning later.
                if ((limitClamped = (limitInput > MaxLimit))) limitInput = MaxLimit;

                DA.GetData(scopeInName, ref scopeInput);
                // A blank or whitespace scope is treated as the public scope.
                if (string.IsNullOrWhiteSpace(scopeInput)) scopeInput = "zensavo";
            }

            public override void DoWork(Action<string, double> ReportProgress, Action<string> Done)
            {
                // Resets every output so that early returns publish empty lists, a null status and
                // zero progress.
                ClearOutputs();

                var comp = Parent as FetchGeneratePlanResultsComponent;

                // A missing Job ID is not treated as an error: the component shows a waiting
                // message and finishes with empty outputs.
                if (string.IsNullOrEmpty(jobIdInput))
                {
                    comp?.Errors.Clear();
                    comp?.UpdateMessage("Waiting for Job ID...");
                    GrasshopperHelper.Debug("FetchGeneratePlan: no Job ID, waiting");
                    Done("FetchGeneratePlan: no jobId");
                    return;
                }

                comp?.Errors.Clear();
                if (limitClamped)
                    comp?.AddError($"Limit exceeds maximum of {MaxLimit}, clamping.", GH_RuntimeMessageLevel.Warning);

                comp?.UpdateMessage("Polling job...");
                GrasshopperHelper.Debug($"FetchGeneratePlan: starting poll for jobId={jobIdInput}");

                try
                {
                    var job = PollUntilTerminal(ReportProgress);

                    if (job == null)
                    {
                        // Cancelled
                        Done("FetchGeneratePlan: cancelled");
                        return;
                    }

                    // Status and progress are stored before the success test, so they are output
                    // whether or not results get fetched.
                    statusOutput = job.Status;
                    progressOutput = job.Progress;

                    // Because && binds tighter than ||, a job counts as succeeded if its status is
                    // "succeeded", or if its progress has reached 1.0 and its status is not
                    // "failed". For example, "running" at 1.0 passes, while "failed" at 1.0 does
                    // not.
                    bool succeeded = job.Status == "succeeded" || job.Progress >= 1.0 && job.Status != "failed";
                    if (succeeded)
                    {
                        comp?.UpdateMessage("Fetching results...");
                        FetchAndPopulateResults(ReportProgress);
                    }
                    else
                    {
                        comp?.AddError($"Generate plan job ended with status '{job.Status}'", GH_RuntimeMessageLevel.Warning);
                    }
                }
                catch (OperationCanceledException)
                {
                    GrasshopperHelper.Debug("FetchGeneratePlan: cancelled");
                    Done("FetchGeneratePlan: cancelled");
                    return;
                }
                catch (Exception ex)
                {
                    // Timeouts, repeated poll failures and fetch errors all end up here, shown as
                    // an error on the component and logged. The method then still finishes through
                    // Done.
                    comp?.AddError(ex.ToString(), GH_RuntimeMessageLevel.Error);
                    GrasshopperHelper.WriteError("FetchGeneratePlan error: " + ex);
                    Logging.CaptureException(ex);
                }

                Done($"FetchGeneratePlan: {statusOutput ?? "done"}");
            }

            /// <summary>
            /// Polls the generate-plan job until its status is terminal.
            /// </summary>
            private GeneratePlanJob PollUntilTerminal(Action<string, double> ReportProgress)
            {
                var comp = Parent as FetchGeneratePlanResultsComponent;

                int consecutiveErrors = 0;
                int pollCount = 0;
                var pollingStarted = DateTime.UtcNow;

                while (true)
                {
                    // Cancellation is checked at the top of every iteration, before the duration
                    // limit and the network call.
                    CancellationToken.ThrowIfCancellationRequested();

                    // The limit is checked only between polls, so one slow request can run past
                    // the 30 minutes. The plain Exception thrown here is reported by DoWork's
                    // general catch.
                    if ((DateTime.UtcNow - pollingStarted).TotalMilliseconds > MaxPollDurationMs)
                    {
                        throw new Exception(
                            $"Polling job {jobIdInput} exceeded maximum duration of {MaxPollDurationMs / 60000} minutes");
                    }

                    GeneratePlanJob job = null;

                    try
                    {
                        var task = SyncHelper.GetGeneratePlanJob(jobIdInput, RhinoHelper.PluginConfig);
                        // Waiting with the token makes a cancellation surface as
                        // OperationCanceledException rather than blocking until the request
                        // completes.
                        task.Wait(CancellationToken);
                        job = task.Result;
                        consecutiveErrors = 0;
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown before the general catch, so it never counts as
                        // a poll error.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Only failures that come one after another count toward the limit,
                        // because any successful poll resets the counter to zero.
                        consecutiveErrors++;
                        GrasshopperHelper.Debug($"FetchGeneratePlan poll #{pollCount} failed: {ex.Message} (consecutive errors: {consecutiveErrors})");

                        if (consecutiveErrors >= MaxConsecutiveErrors)
                        {
                            throw new Exception(
                                $"Polling job {jobIdInput} failed {consecutiveErrors} times in a row: {ex.Message}", ex);
                        }
                    }

                    pollCount++;

                    // A null job means the poll failed or returned nothing; neither case reports
                    // progress.
                    if (job != null)
                    {
                        ReportProgress(Id, job.Progress);
                        var progressText = $"{job.Status} {job.Progress:P0}";
                        comp?.UpdateMessage(progressText);
                        GrasshopperHelper.Debug($"FetchGeneratePlan poll #{pollCount}: jobId={jobIdInput} status={job.Status} progress={job.Progress}");

                        // The job is returned when it reports itself terminal, or when its
                        // progress has reached 1.0 even if its status has not caught up.
                        if (job.IsTerminal || job.Progress >= 1.0)
                            return job;
                    }

                    // After a failed poll the delay doubles with each consecutive error: 1 error
                    // gives 2000 ms, 2 give 4000 ms and 4 give 16000 ms. The exponent is capped at
                    // 5 and the result at 30000 ms. A null result without an exception leaves the
                    // counter at 0, so the delay is 1000 ms.
                    int sleepMs = (job == null)
                        ? Math.Min(PollIntervalMs * (1 << Math.Min(consecutiveErrors, 5)), MaxBackoffMs)
                        : PollIntervalMs;

                    // The token's wait handle serves as a sleep that can be interrupted: it
                    // returns true as soon as cancellation is signalled, and the next line throws.
                    if (CancellationToken.WaitHandle.WaitOne(sleepMs))
                        CancellationToken.ThrowIfCancellationRequested();
                }
            }

            /// <summary>
            /// Lists the job's results and fetches each generated template that the listing lacks.
            /// </summary>
            private void FetchAndPopulateResults(Action<string, double> ReportProgress)
            {
                var comp = Parent as FetchGeneratePlanResultsComponent;

                string organizationId = null;
                string scopeId = null; // "public" | null

                // Scope text is trimmed and matched without regard to case. Organization and user
                // scopes pass an id as organizationId, while every other value, including unknown
                // ones, falls back to the public scopeId.
                switch ((scopeInput ?? "zensavo").Trim().ToLowerInvariant())
                {
                    case "organization":
                    case "org":
                        organizationId = ZensavoPanelState.Current?.OrganizationId;
                        if (string.IsNullOrEmpty(organizationId))
                        {
                            comp?.AddError("Scope 'organization' requires an organization selected in the Zensavo panel.",
                                GH_RuntimeMessageLevel.Error);
                            // Returning here leaves all result lists empty, although the status
                            // and progress from the poll are still output.
                            return;
                        }
                        break;
                    case "user":
                        var userTask = AuthHelper.GetAuthenticatedUserAsync(RhinoHelper.PluginConfig);
                        userTask.Wait(CancellationToken);
                        // In user scope the signed-in user's Id is passed in the organizationId
                        // slot.
                        organizationId = userTask.Result?.Id;
                        if (string.IsNullOrEmpty(organizationId))
                        {
                            comp?.AddError("Scope 'user' requires a signed-in user.", GH_RuntimeMessageLevel.Error);
                            return;
                        }
                        break;
                    case "zensavo":
                    case "public":
                    default:
                        scopeId = "public";
                        break;
                }

                var resultsTask = SyncHelper.GetGeneratePlanResults(jobIdInput, RhinoHelper.PluginConfig,
                    limitInput, organizationId, scopeId);
                resultsTask.Wait(CancellationToken);
                var listedResults = resultsTask.Result ?? new List<GeneratePlanResult>();

                // One task is made for each listed entry, in the same order, so detailTasks[i]
                // matches listedResults[i]. Entries that already carry a template, or that have no
                // Id to look up, are wrapped unchanged, while the rest are fetched individually
                // and concurrently.
                var detailTasks = listedResults
                    .Select(listed => (listed?.PlanTemplate != null || string.IsNullOrEmpty(listed?.Id))
                        ? System.Threading.Tasks.Task.FromResult(listed)
                        : SyncHelper.GetGeneratePlanResult(jobIdInput, listed.Id, RhinoHelper.PluginConfig))
                    .ToArray();
                // Blocks until every detail fetch completes, but stops early if cancellation is
                // requested.
                System.Threading.Tasks.Task.WaitAll(detailTasks, CancellationToken);

                // Produces compact JSON and drops null properties from each serialised template.
                var jsonSettings = new JsonSerializerSettings
                {
                    Formatting = Formatting.None,
                    NullValueHandling = NullValueHandling.Ignore
                };

                int total = listedResults.Count;
                for (int i = 0; i < total; i++)
                {
                    // On cancellation the loop stops with the lists filled only up to the current
                    // index.
                    if (CancellationToken.IsCancellationRequested)
                        return;

                    // If a detail fetch returned null, the listed summary is used instead.
                    var result = detailTasks[i].Result ?? listedResults[i];

                    resultIdsOutput.Add(result.Id);
                    bedroomCountsOutput.Add(result.BedroomCount);
                    bathroomCountsOutput.Add(result.BathroomCount);
                    // Missing score objects become 0 rather than being skipped, so every score
                    // list keeps one entry per result.
                    combinedScoresOutput.Add(result.Scores?.CombinedScore?.PlanScore ?? 0);
                    adaptivityScoresOutput.Add(result.Scores?.AdaptivityScore?.PlanScore ?? 0);
                    daylightEfficiencyOutput.Add(result.Scores?.DaylightEfficiency?.PlanScore ?? 0);
                    spaceEfficiencyOutput.Add(result.Scores?.SpaceEfficiency?.PlanScore ?? 0);
                    co2EfficiencyOutput.Add(result.Scores?.Co2Efficiency?.PlanScore ?? 0);

                    // A result without a template yields an empty string, keeping Plan Templates
                    // aligned by index with the other lists.
                    var templateJson = result.PlanTemplate != null
                        ? JsonConvert.SerializeObject(result.PlanTemplate, jsonSettings)
                        : "";
                    planTemplatesOutput.Add(templateJson);

                    // Progress here moves from 1/total to 1.0 as results are processed; for
                    // example, 4 results give 0.25, 0.5, 0.75 and 1.0.
                    if (total > 0)
                        ReportProgress(Id, (double)(i + 1) / total);
                }
            }

            private void ClearOutputs()
            {
                planTemplatesOutput.Clear();
                resultIdsOutput.Clear();
                bedroomCountsOutput.Clear();
                bathroomCountsOutput.Clear();
                combinedScoresOutput.Clear();
                adaptivityScoresOutput.Clear();
                daylightEfficiencyOutput.Clear();
                spaceEfficiencyOutput.Clear();
                co2EfficiencyOutput.Clear();
                statusOutput = null;
                progressOutput = 0.0;
            }

            /// <summary>
            /// Runs after DoWork; it turns the messages collected in the component's Errors into
            /// visible runtime messages before writing the outputs.
            /// </summary>
            public override void SetData(IGH_DataAccess DA)
            {
                if (Parent is FetchGeneratePlanResultsComponent component)
                {
                    foreach (var (message, level) in component.Errors)
                        component.AddRuntimeMessage(level, message);
                }

                DA.SetDataList(planTemplatesOutName, planTemplatesOutput);
                DA.SetDataList(resultIdsOutName, resultIdsOutput);
                DA.SetDataList(bedroomCountsOutName, bedroomCountsOutput);
                DA.SetDataList(bathroomCountsOutName, bathroomCountsOutput);
                DA.SetDataList(combinedScoresOutName, combinedScoresOutput);
                DA.SetDataList(adaptivityScoresOutName, adaptivityScoresOutput);
                DA.SetDataList(daylightEfficiencyOutName, daylightEfficiencyOutput);
                DA.SetDataList(spaceEfficiencyOutName, spaceEfficiencyOutput);
                DA.SetDataList(co2EfficiencyOutName, co2EfficiencyOutput);
                DA.SetData(statusOutName, statusOutput);
                DA.SetData(progressOutName, progressOutput);
            }
        }
    }
}
