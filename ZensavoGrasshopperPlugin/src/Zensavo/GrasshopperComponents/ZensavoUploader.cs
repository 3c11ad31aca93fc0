using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EvnoLio;
using Zensavo.GrasshopperPlugin;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Zensavo.GrasshopperComponents
{
    /// <summary>
    /// Base of the components that change a variant: on Send, one pass per Zensavo Data branch,
    /// each turning the component's inputs at that branch into uploads to that branch's variant.
    /// </summary>
    public abstract class ZensavoUploader : ZensavoSendAsyncComponent
    {
        protected ZensavoUploader(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter(ZensavoComponent.zensavoDataName, "ZD", "Zensavo Data from the Zensavo component; one upload pass per branch", GH_ParamAccess.tree);
            base.RegisterInputParams(pManager);
        }
    }

    /// <summary>
    /// Worker base of the upload components. Subclasses read their inputs in GetData (calling
    /// base.GetData last) and say per Zensavo Data branch what to send in ConvertToVariantData;
    /// this class sends it, waits until the server has processed each action, and reports.
    /// </summary>
    public abstract class ZensavoUploaderWorker : ZensavoSendAsyncWorker
    {
        /// <summary>The action type of wall guide segment uploads (WallService sends them as addStoryWalls).</summary>
        protected static readonly string uploadWallGuideSegmentsDataType = "addStoryWalls";
        protected static readonly string removeStoryPlansDataType = "removeStoryPlans";

        private GH_Structure<IGH_Goo> zensavoData = new GH_Structure<IGH_Goo>();

        protected ZensavoUploaderWorker(GH_Component parent) : base(parent)
        {
        }

        /// <summary>What to send for the variant at this Zensavo Data branch; null or empty sends nothing.</summary>
        public abstract List<VariantDataWrapper> ConvertToVariantData(GH_Path branchPath);

        public override void GetData(IGH_DataAccess DA, GH_ComponentParamServer Params)
        {
            DA.GetDataTree(Params.IndexOfInputParam(ZensavoComponent.zensavoDataName), out zensavoData);
            base.GetData(DA, Params);
        }

        /// <summary>The package on this branch (its first), or null.</summary>
        protected ZensavoDataPackage PackageAt(GH_Path branchPath)
        {
            if (!zensavoData.PathExists(branchPath)) return null;
            foreach (var goo in zensavoData.get_Branch(branchPath))
                if ((goo as IGH_Goo)?.ScriptVariable() is ZensavoDataPackage package)
                    return package;
            return null;
        }

        /// <summary>The prefix the Story component puts before story ids of the variant at this branch: variant id and "_".</summary>
        public string GetVariantIdPrefix(GH_Path branchPath)
        {
            var variantId = PackageAt(branchPath)?.Variant?.Id;
            return variantId == null ? "" : variantId + "_";
        }

        /// <summary>The id without the variant prefix; ids without it come back as they are.</summary>
        public string StripVariantPrefix(string prefix, string id)
        {
            if (id == null) return "";
            if (!string.IsNullOrEmpty(prefix) && id.StartsWith(prefix)) return id.Substring(prefix.Length);
            return id;
        }

        public override void DoWork(Action<string, double> ReportProgress, Action<string> Done)
        {
            base.DoWork(ReportProgress, Done);
            if (!sendData) return;

            var parent = (ZensavoUploader)Parent;
            parent.ActionIdStatus.Clear();
            parent.ActionIdWeight.Clear();
            var sent = new List<(string ActionId, string Type, GH_Path Path)>();

            try
            {
                var paths = zensavoData.Paths.ToList();
                for (int p = 0; p < paths.Count; p++)
                {
                    CancellationToken.ThrowIfCancellationRequested();
                    var path = paths[p];
                    var package = PackageAt(path);
                    if (package?.Variant?.Id == null)
                    {
                        parent.AddError($"No Zensavo Data at {path}, connect the Zensavo component", GH_RuntimeMessageLevel.Error);
                        continue;
                    }

                    List<VariantDataWrapper> wrappers;
                    try
                    {
                        wrappers = ConvertToVariantData(path);
                    }
                    catch (Exception e) when (!(e is OperationCanceledException))
                    {
                        Logging.CaptureException(e);
                        parent.AddError($"Nothing sent to {package.Variant.Name} ({path}): {e.Message}, is the input tree structure correct?", GH_RuntimeMessageLevel.Error);
                        continue;
                    }
                    if (wrappers == null) continue;
                    if (wrappers.Count == 0)
                    {
                        parent.AddError($"Nothing to send to {package.Variant.Name} ({path}), is the input tree structure correct?", GH_RuntimeMessageLevel.Warning);
                        continue;
                    }

                    for (int w = 0; w < wrappers.Count; w++)
                    {
                        CancellationToken.ThrowIfCancellationRequested();
                        var wrapper = wrappers[w];
                        GrasshopperHelper.Debug($"Uploading {wrapper.VariantDataType} ({wrapper.VariantDataPath}) to variant {package.Variant.Id}");
                        var upload = Task.Run(() => Upload(package.Variant.Id, wrapper, RhinoHelper.PluginConfig));
                        upload.Wait(CancellationToken);
                        var actionId = upload.Result;
                        parent.RegisterActionId(actionId, wrapper.Weight);
                        if (!string.IsNullOrEmpty(actionId))
                            sent.Add((actionId, wrapper.VariantDataType, path));
                        ReportProgress(Id, 0.5 * (p + (w + 1.0) / wrappers.Count) / paths.Count);
                    }
                }

                // The server works the actions through in order; each is waited for until it is
                // ready or has failed.
                for (int i = 0; i < sent.Count; i++)
                {
                    CancellationToken.ThrowIfCancellationRequested();
                    var (actionId, type, path) = sent[i];
                    var wait = Task.Run(() => SyncHelper.WaitForAction(actionId, RhinoHelper.PluginConfig));
                    wait.Wait(CancellationToken);
                    var status = wait.Result ?? "timeout";
                    parent.ActionIdStatus[actionId] = status;
                    if (status != "ready")
                        parent.AddError($"Action {type} ({path}) was not processed: {status}", GH_RuntimeMessageLevel.Error);
                    ReportProgress(Id, 0.5 + 0.5 * (i + 1) / sent.Count);
                }

                parent.UpdateMessage(sent.Count == 1 ? "Sent 1 action" : $"Sent {sent.Count} actions");
            }
            catch (OperationCanceledException)
            {
                parent.UpdateMessage("Cancelled");
            }
            catch (Exception e)
            {
                var inner = e is AggregateException aggregate ? aggregate.GetBaseException() : e;
                Logging.CaptureException(inner);
                parent.AddError("Error uploading data: " + inner.Message, GH_RuntimeMessageLevel.Error);
                parent.UpdateMessage("Failed");
            }
            finally
            {
                Done("Upload: sent " + sent.Count);
            }
        }

        /// <summary>
        /// A wrapper for a data path the SDK maps to an action (building mass, site boundary, ...)
        /// goes up as variant data with its type tag; removeStoryPlans and wall guide segments go
        /// through their own SDK calls; any other type is sent as an action of that type with the
        /// wrapper's value as payload (updateStoryOuterWallWidth, main_inputs for the outer wall width).
        /// </summary>
        internal static Task<string> Upload(string variantId, VariantDataWrapper wrapper, IPluginConfiguration plugin)
        {
            if (wrapper.VariantDataPath != null && Pipeline.DATA_PATH_TO_ACTION_MAPPING.ContainsKey(wrapper.VariantDataPath))
                return SyncHelper.UploadVariantData(variantId, wrapper.VariantDataPath,
                    new VariantData { Type = wrapper.VariantDataType, Value = wrapper.VariantData }, plugin);

            if (wrapper.VariantDataType == removeStoryPlansDataType && wrapper.VariantData is RemoveStoryPlansPayload removeStoryPlans)
                return SyncHelper.RemoveStoryPlans(variantId, removeStoryPlans, plugin);

            if (wrapper.VariantDataType == uploadWallGuideSegmentsDataType && wrapper.VariantData is WallGuideSegmentPayload wallGuideSegments)
                return SyncHelper.UploadWallGuideSegments(variantId, wallGuideSegments, plugin);

            return SyncHelper.UploadAction(variantId, new ZensavoAction { Type = wrapper.VariantDataType, Payload = wrapper.VariantData }, plugin);
        }

        public override void SetData(IGH_DataAccess DA)
        {
        }
    }
}
