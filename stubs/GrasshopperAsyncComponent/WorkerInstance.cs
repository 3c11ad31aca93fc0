// Stand-in for the async component library (not served): WorkerInstance, one per solve iteration; GetData on the solution, DoWork off it, SetData back on it.
using System;
using System.Threading;
using Grasshopper.Kernel;

namespace GrasshopperAsyncComponent
{
    public abstract class WorkerInstance
    {
        protected WorkerInstance(GH_Component parent) { Parent = parent; }

        public GH_Component Parent { get; set; }
        /// <summary>Names the worker in ReportProgress ("Worker-&lt;iteration&gt;").</summary>
        public string Id { get; set; }
        /// <summary>Cancelled when the component starts a new solution before this one finished.</summary>
        public CancellationToken CancellationToken { get; set; }

        /// <summary>A fresh worker of the same kind for one iteration.</summary>
        public abstract WorkerInstance Duplicate();
        /// <summary>Reads this iteration's inputs (on the solution thread).</summary>
        public abstract void GetData(IGH_DataAccess DA, GH_ComponentParamServer Params);
        /// <summary>The work, on a background thread. Done(text) signals the end; returning counts as done too.</summary>
        public abstract void DoWork(Action<string, double> ReportProgress, Action<string> Done);
        /// <summary>Writes this iteration's outputs (on the solution thread, once every worker is done).</summary>
        public abstract void SetData(IGH_DataAccess DA);
    }
}
