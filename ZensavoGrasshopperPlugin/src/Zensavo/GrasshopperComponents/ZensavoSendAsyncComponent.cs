using System;
using System.Collections.Concurrent;
using Zensavo.GrasshopperPlugin;
using Grasshopper.Kernel;
using GrasshopperAsyncComponent;

namespace Zensavo.GrasshopperComponents
{
    /// <summary>
    /// Base of the components that send to Zensavo when their Send input is true. The work runs
    /// off the canvas; the action ids the server hands back are kept with their status, and the
    /// workers' errors show on the component once the work is done.
    /// </summary>
    public abstract class ZensavoSendAsyncComponent : GH_AsyncComponent
    {
        protected ZensavoSendAsyncComponent(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
        }

        /// <summary>Name of the boolean input that triggers sending.</summary>
        public virtual string SendName => "Send";

        protected virtual string ComponentHelp => "";

        protected override string HelpDescription => GrasshopperHelper.BuildHelp(Description,
            ComponentHelp + "<br/><br/>Nothing is sent while " + SendName + " is false; every solve with " + SendName + " true sends. " +
            "Errors, including actions the server could not process, show on the component.");

        /// <summary>Status of each action sent by the last run, by action id ("sent", then what the server reports).</summary>
        public ConcurrentDictionary<string, string> ActionIdStatus { get; } = new ConcurrentDictionary<string, string>();

        /// <summary>How much of the sent data each action carries (items or stories), by action id.</summary>
        public ConcurrentDictionary<string, int> ActionIdWeight { get; } = new ConcurrentDictionary<string, int>();

        /// <summary>
        /// Records an action the server accepted; no id means the upload was refused or failed,
        /// which is reported as an error.
        /// </summary>
        public void RegisterActionId(string actionId, int weight)
        {
            if (string.IsNullOrEmpty(actionId))
            {
                AddError("An upload failed: the server gave no action id (signed in? see the Rhino command line)", GH_RuntimeMessageLevel.Error);
                return;
            }
            ActionIdStatus[actionId] = "sent";
            ActionIdWeight[actionId] = weight;
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            int send = pManager.AddBooleanParameter(SendName, "S", "Set to true to send", GH_ParamAccess.item);
            pManager[send].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
        }

        /// <summary>The workers gather errors while they run; they are shown once the solve is over.</summary>
        protected override void AfterSolveInstance()
        {
            base.AfterSolveInstance();
            foreach (var (message, level) in Errors)
                AddRuntimeMessage(level, message);
        }
    }

    /// <summary>
    /// Worker base: reads Send, and when it is false ends the work at once. Subclasses call
    /// base.DoWork first and return when sendData is false; when it is true they call Done
    /// themselves.
    /// </summary>
    public abstract class ZensavoSendAsyncWorker : WorkerInstance
    {
        protected bool sendData;

        protected ZensavoSendAsyncWorker(GH_Component parent) : base(parent)
        {
        }

        public override void GetData(IGH_DataAccess DA, GH_ComponentParamServer Params)
        {
            var parent = (ZensavoSendAsyncComponent)Parent;
            sendData = false;
            DA.GetData(parent.SendName, ref sendData);
            // A new run reports only its own errors.
            parent.Errors.Clear();
        }

        public override void DoWork(Action<string, double> ReportProgress, Action<string> Done)
        {
            var parent = (ZensavoSendAsyncComponent)Parent;
            if (!sendData)
            {
                parent.UpdateMessage("Idle");
                Done("Not sending");
                return;
            }
            parent.UpdateMessage("Sending");
        }
    }
}
