// Stand-in for the async component library (not served): GH_AsyncComponent, the project's variant with Errors, AddError and UpdateMessage.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Grasshopper.Kernel;

namespace GrasshopperAsyncComponent
{
    /// <summary>
    /// A solution runs in two passes. Pass 1: per iteration BaseWorker.Duplicate() and GetData (solution thread);
    /// then every worker's DoWork runs on the thread pool. Pass 2, once all have finished (Done called or DoWork
    /// returned): the component solves again, each iteration's worker writes its outputs with SetData, and the
    /// message becomes "Done".
    /// ComputeData() waits for the work and the second pass (WaitForWorkers, the default); with WaitForWorkers off it
    /// returns after starting the work and Wait() blocks until the second pass is over. A new solution cancels the
    /// previous workers' CancellationToken and discards their results.
    /// </summary>
    public abstract class GH_AsyncComponent : GH_Component
    {
        private readonly object sync = new object();
        private readonly object solveLock = new object();
        private readonly Dictionary<int, WorkerInstance> workers = new Dictionary<int, WorkerInstance>();
        private readonly List<string> failures = new List<string>();
        private readonly List<string> doneMessages = new List<string>();
        private readonly ManualResetEventSlim idle = new ManualResetEventSlim(true);
        private CancellationTokenSource cancellation = new CancellationTokenSource();
        private int generation;
        private bool setDataPass;

        protected GH_AsyncComponent(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        /// <summary>The worker every iteration's worker is duplicated from (set in the component's constructor).</summary>
        public WorkerInstance BaseWorker { get; set; }

        /// <summary>Messages gathered by workers (any thread); the callers clear and replay them themselves.</summary>
        public ErrorList Errors { get; } = new ErrorList();
        public void AddError(string message, GH_RuntimeMessageLevel level) => Errors.Add((message, level));

        /// <summary>Sets the text under the component (callable from worker threads).</summary>
        public void UpdateMessage(string message)
        {
            Message = message;
            OnDisplayExpired(true);
        }

        /// <summary>ComputeData waits for the workers and runs the SetData pass before returning (default true).</summary>
        public bool WaitForWorkers { get; set; } = true;
        /// <summary>Last fraction each worker reported, by worker id.</summary>
        public ConcurrentDictionary<string, double> ProgressReports { get; } = new ConcurrentDictionary<string, double>();
        /// <summary>The texts the current solution's workers passed to Done.</summary>
        public IList<string> DoneMessages { get { lock (sync) return doneMessages.ToList(); } }
        public bool IsWorking => !idle.IsSet;

        /// <summary>Blocks until the running work and its SetData pass are over; false on timeout.</summary>
        public bool Wait(int millisecondsTimeout = -1) => idle.Wait(millisecondsTimeout);

        /// <summary>Signals the running workers' CancellationToken.</summary>
        public void RequestCancellation() { lock (sync) cancellation.Cancel(); }

        public override void ComputeData()
        {
            int gen;
            List<WorkerInstance> started;
            lock (solveLock)
            {
                lock (sync)
                {
                    cancellation.Cancel();
                    cancellation = new CancellationTokenSource();
                    gen = ++generation;
                    workers.Clear();
                    failures.Clear();
                    doneMessages.Clear();
                    ProgressReports.Clear();
                }
                base.ComputeData();
                lock (sync) started = workers.Values.ToList();
                if (started.Count == 0) { idle.Set(); return; }
                idle.Reset();
            }

            var tasks = started.Select(w => Task.Run(() => Run(w, gen))).ToArray();
            if (WaitForWorkers)
            {
                Task.WaitAll(tasks);
                FinishPass(gen);
            }
            else
            {
                Task.WhenAll(tasks).ContinueWith(_ => FinishPass(gen));
            }
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (setDataPass)
            {
                WorkerInstance done;
                lock (sync) workers.TryGetValue(DA.Iteration, out done);
                done?.SetData(DA);
                return;
            }

            if (BaseWorker == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No BaseWorker set");
                return;
            }
            var worker = BaseWorker.Duplicate();
            worker.Id = "Worker-" + DA.Iteration;
            lock (sync) worker.CancellationToken = cancellation.Token;
            try
            {
                worker.GetData(DA, Params);
            }
            catch (Exception ex)
            {
                lock (sync) failures.Add("Solution exception:" + ex.Message);
                throw;
            }
            lock (sync) workers[DA.Iteration] = worker;
        }

        private void Run(WorkerInstance worker, int gen)
        {
            try
            {
                worker.DoWork(
                    (id, fraction) => ProgressReports[id ?? worker.Id ?? ""] = fraction,
                    text => { lock (sync) if (gen == generation) doneMessages.Add(text); });
            }
            catch (OperationCanceledException) when (worker.CancellationToken.IsCancellationRequested) { }
            catch (Exception ex)
            {
                lock (sync) if (gen == generation) failures.Add($"{worker.Id}: {ex.Message}");
            }
        }

        private void FinishPass(int gen)
        {
            lock (solveLock)
            {
                if (gen != generation) return;
                setDataPass = true;
                try { base.ComputeData(); }
                finally { setDataPass = false; }
                List<string> failed;
                lock (sync) failed = failures.ToList();
                foreach (var failure in failed) AddRuntimeMessage(GH_RuntimeMessageLevel.Error, failure);
                UpdateMessage("Done");
                idle.Set();
            }
        }
    }

    /// <summary>A thread-safe list of (message, level); foreach walks a snapshot.</summary>
    public class ErrorList : IEnumerable<(string Message, GH_RuntimeMessageLevel Level)>
    {
        private readonly List<(string, GH_RuntimeMessageLevel)> items = new List<(string, GH_RuntimeMessageLevel)>();

        public void Add((string Message, GH_RuntimeMessageLevel Level) error) { lock (items) items.Add(error); }
        public void Clear() { lock (items) items.Clear(); }
        public int Count { get { lock (items) return items.Count; } }

        public IEnumerator<(string Message, GH_RuntimeMessageLevel Level)> GetEnumerator()
        {
            List<(string, GH_RuntimeMessageLevel)> copy;
            lock (items) copy = items.ToList();
            return copy.Select(e => ((string Message, GH_RuntimeMessageLevel Level))e).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
