// Stand-in for Grasshopper (hosted in Rhino, not rebuilt): GH_Component, its parameter managers and the solve that runs SolveInstance once per iteration.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public abstract class GH_Component : GH_ActiveObject
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            Params = new GH_ComponentParamServer();
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public GH_ComponentParamServer Params { get; }
        /// <summary>The text shown under the component.</summary>
        public string Message { get; set; }
        /// <summary>Preview off.</summary>
        public bool Hidden { get; set; }
        /// <summary>True until the component has been solved, and again after ExpireSolution.</summary>
        public bool Expired { get; private set; } = true;

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual void BeforeSolveInstance() { }
        protected virtual void AfterSolveInstance() { }

        /// <summary>
        /// One solution as Grasshopper runs it: solves expired upstream components, clears messages and outputs,
        /// collects wired inputs, then (unless locked or a required input is empty) calls SolveInstance once per
        /// iteration. Outputs end up in Params.Output[i].VolatileData.
        /// </summary>
        public virtual void ComputeData()
        {
            foreach (var input in Params.Input)
                foreach (var source in input.Sources)
                    if (source is GH_Param p && p.Owner != null && p.Owner != this && p.Owner.Expired)
                        p.Owner.ComputeData();

            ClearRuntimeMessages();
            foreach (var output in Params.Output) output.ClearData();
            foreach (var input in Params.Input) input.CollectData();
            Expired = false;
            if (Locked) return;

            foreach (var input in Params.Input)
                if (!input.Optional && input.VolatileData.IsEmpty)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {input.NickName} failed to collect data");
                    return;
                }

            BeforeSolveInstance();
            foreach (var DA in GH_DataAccess.Iterations(this))
            {
                try { SolveInstance(DA); }
                catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + ex.Message); }
            }
            AfterSolveInstance();
        }

        /// <summary>Marks this component and everything downstream expired; with recompute, solves them again.</summary>
        public virtual void ExpireSolution(bool recompute)
        {
            // Grasshopper itself answers recompute by asking its document for a new solution. This
            // stub instead solves each component it has just marked expired, directly and at once.
            var expired = new List<GH_Component>();
            ExpireDownstream(this, expired);
            if (!recompute) return;
            foreach (var component in expired)
                if (component.Expired) component.ComputeData();
        }

        private static void ExpireDownstream(GH_Component component, List<GH_Component> expired)
        {
            if (expired.Contains(component)) return;
            component.Expired = true;
            expired.Add(component);
            foreach (var output in component.Params.Output)
                foreach (var recipient in output.Recipients)
                    if (recipient is GH_Param p && p.Owner != null) ExpireDownstream(p.Owner, expired);
        }

        protected override void OnEnableChanged() => ExpireSolution(true);

        public override bool AppendMenuItems(ToolStripDropDown menu)
        {
            Menu_AppendObjectNameEx(menu);
            Menu_AppendPreviewItem(menu);
            Menu_AppendEnableItem(menu);
            Menu_AppendBakeItem(menu);
            Menu_AppendSeparator(menu);
            Menu_AppendRuntimeMessages(menu);
            AppendAdditionalMenuItems(menu);
            Menu_AppendObjectHelp(menu);
            return true;
        }

        protected void Menu_AppendPreviewItem(ToolStripDropDown menu) =>
            Menu_AppendItem(menu, "Preview", (s, e) => Hidden = !Hidden, true, !Hidden);

        /// <summary>Baking adds geometry to the Rhino document; nothing is baked here.</summary>
        protected void Menu_AppendBakeItem(ToolStripDropDown menu) => Menu_AppendItem(menu, "Bake…");

        /// <summary>Saves nickname, enabled/preview state and each parameter's nickname, access and optional flag.</summary>
        public override bool Write(GH_IWriter writer)
        {
            // Grasshopper also writes the instance id, the canvas attributes and, with each
            // parameter, its wires and stored values. This stub keeps only the items set here, so
            // Read cannot restore connections or internalised values.
            writer.SetString("NickName", NickName);
            writer.SetBoolean("Locked", Locked);
            writer.SetBoolean("Hidden", Hidden);
            WriteParams(writer, "param_input", Params.Input);
            WriteParams(writer, "param_output", Params.Output);
            return true;
        }

        /// <summary>Restores what Write saved; parameters missing from the archive keep their registered state.</summary>
        public override bool Read(GH_IReader reader)
        {
            string text = null;
            bool flag = false;
            if (reader.TryGetString("NickName", ref text)) NickName = text;
            if (reader.TryGetBoolean("Locked", ref flag)) Locked = flag;
            if (reader.TryGetBoolean("Hidden", ref flag)) Hidden = flag;
            ReadParams(reader, "param_input", Params.Input);
            ReadParams(reader, "param_output", Params.Output);
            return true;
        }

        private static void WriteParams(GH_IWriter writer, string chunkName, List<IGH_Param> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                var chunk = writer.CreateChunk(chunkName, i);
                chunk.SetString("Name", list[i].Name);
                chunk.SetString("NickName", list[i].NickName);
                chunk.SetInt32("Access", (int)list[i].Access);
                chunk.SetBoolean("Optional", list[i].Optional);
            }
        }

        private static void ReadParams(GH_IReader reader, string chunkName, List<IGH_Param> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                var chunk = reader.FindChunk(chunkName, i);
                if (chunk == null) continue;
                string nick = null; int access = 0; bool optional = false;
                if (chunk.TryGetString("NickName", ref nick)) list[i].NickName = nick;
                if (chunk.TryGetInt32("Access", ref access)) list[i].Access = (GH_ParamAccess)access;
                if (chunk.TryGetBoolean("Optional", ref optional)) list[i].Optional = optional;
            }
        }

        public abstract class GH_ParamManager
        {
            private readonly GH_Component owner;
            private readonly GH_ParamKind kind;

            internal GH_ParamManager(GH_Component owner, GH_ParamKind kind) { this.owner = owner; this.kind = kind; }

            private List<IGH_Param> List => kind == GH_ParamKind.input ? owner.Params.Input : owner.Params.Output;
            public IGH_Param this[int index] => List[index];
            public int ParamCount => List.Count;

            private int Add<TGoo>(string type, string name, string nickname, string description, GH_ParamAccess access)
                where TGoo : IGH_Goo, new() =>
                Add(type, GH_Convert.ToGooOf<TGoo>, name, nickname, description, access);

            private int Add(string type, GH_Param.GooConverter converter, string name, string nickname, string description, GH_ParamAccess access)
            {
                List.Add(new GH_Param(owner, kind, type, converter, name, nickname, description, access));
                return List.Count - 1;
            }

            private static bool Generic(object data, out IGH_Goo goo) { goo = GH_Convert.ToGoo(data); return true; }

            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                Add<GH_String>("Text", name, nickname, description, access);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                Add<GH_Number>("Number", name, nickname, description, access);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                Add<GH_Integer>("Integer", name, nickname, description, access);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                Add<GH_Boolean>("Boolean", name, nickname, description, access);
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                Add<GH_Curve>("Curve", name, nickname, description, access);
            public int AddBrepParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                Add<GH_Brep>("Brep", name, nickname, description, access);
            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                Add<GH_Mesh>("Mesh", name, nickname, description, access);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                Add<GH_Point>("Point", name, nickname, description, access);
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                Add<GH_Plane>("Plane", name, nickname, description, access);
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                Add("Geometry", GH_Convert.ToGeometricGoo, name, nickname, description, access);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                Add("Generic", Generic, name, nickname, description, access);
        }

        public class GH_InputParamManager : GH_ParamManager
        {
            internal GH_InputParamManager(GH_Component owner) : base(owner, GH_ParamKind.input) { }
        }

        public class GH_OutputParamManager : GH_ParamManager
        {
            internal GH_OutputParamManager(GH_Component owner) : base(owner, GH_ParamKind.output) { }
        }
    }

    public class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();

        /// <summary>Index of the input with this Name (else this NickName), -1 if none.</summary>
        public int IndexOfInputParam(string name) => IndexOf(Input, name);
        public int IndexOfOutputParam(string name) => IndexOf(Output, name);

        private static int IndexOf(List<IGH_Param> list, string name)
        {
            int i = list.FindIndex(p => p.Name == name);
            return i >= 0 ? i : list.FindIndex(p => p.NickName == name);
        }
    }
}
