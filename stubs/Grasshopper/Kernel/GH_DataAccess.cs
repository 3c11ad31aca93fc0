// Stand-in for Grasshopper (hosted in Rhino, not rebuilt): IGH_DataAccess, what SolveInstance reads its inputs from and writes its outputs to, one per iteration.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// Only part of Grasshopper's IGH_DataAccess is declared here. Members such as DisableGapLogic,
    /// BlitData and the Util_ helpers are absent, so code that calls them will not build against
    /// this stub.
    /// </summary>
    public interface IGH_DataAccess
    {
        /// <summary>0-based number of the current SolveInstance call within the solution.</summary>
        int Iteration { get; }

        bool GetData<T>(int index, ref T destination);
        bool GetData<T>(string name, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataList<T>(string name, List<T> list);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
        bool GetDataTree<T>(string name, out GH_Structure<T> tree) where T : IGH_Goo;

        bool SetData(int index, object data);
        bool SetData(string name, object data);
        bool SetDataList(int index, IEnumerable data);
        bool SetDataList(string name, IEnumerable data);
        bool SetDataTree(int index, IGH_DataTree tree);
        bool SetDataTree(int index, IGH_Structure tree);
        bool SetDataTree(string name, IGH_DataTree tree);

        /// <summary>The branch path output <paramref name="index"/> receives in this iteration.</summary>
        GH_Path ParameterTargetPath(int index);
    }

    /// <summary>
    /// Iteration as Grasshopper does it: tree inputs give their whole tree every time; item and list inputs are walked
    /// branch by branch (branch k of each, the last one repeating: longest list), and item inputs item by item within
    /// the branch (longest list again). Item and tree outputs go to the path of the input with most branches; list
    /// outputs get the item number appended when an item input iterates within a branch.
    /// </summary>
    internal sealed class GH_DataAccess : IGH_DataAccess
    {
        private readonly GH_Component component;
        private readonly int branch;
        private readonly int item;
        private readonly GH_Path targetPath;
        private readonly bool growListPaths;

        private GH_DataAccess(GH_Component component, int iteration, int branch, int item, GH_Path targetPath, bool growListPaths)
        {
            this.component = component; Iteration = iteration; this.branch = branch; this.item = item;
            this.targetPath = targetPath; this.growListPaths = growListPaths;
        }

        public int Iteration { get; }

        internal static IEnumerable<GH_DataAccess> Iterations(GH_Component component)
        {
            var walked = component.Params.Input.Where(p => p.Access != GH_ParamAccess.tree).ToList();
            var items = walked.Where(p => p.Access == GH_ParamAccess.item).ToList();
            int branches = walked.Count == 0 ? 1 : System.Math.Max(1, walked.Max(p => p.VolatileData.PathCount));
            var master = walked.FirstOrDefault(p => p.VolatileData.PathCount == branches);

            var itemCounts = Enumerable.Range(0, branches)
                .Select(b => items.Count == 0 ? 1 : System.Math.Max(1, items.Max(p => BranchOf(p, b)?.Count ?? 0)))
                .ToList();
            bool grow = itemCounts.Any(n => n > 1);

            int iteration = 0;
            for (int b = 0; b < branches; b++)
            {
                var path = master != null ? master.VolatileData.Paths[b] : new GH_Path(0);
                for (int i = 0; i < itemCounts[b]; i++)
                    yield return new GH_DataAccess(component, iteration++, b, i, path, grow);
            }
        }

        private static IList BranchOf(IGH_Param param, int branchIndex)
        {
            var data = param.VolatileData;
            return data.PathCount == 0 ? null : data.get_Branch(System.Math.Min(branchIndex, data.PathCount - 1));
        }

        private IGH_Param Input(int index, string name)
        {
            if (index >= 0 && index < component.Params.Input.Count) return component.Params.Input[index];
            component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Input parameter {name ?? index.ToString()} does not exist");
            return null;
        }

        private GH_Param Output(int index, string name)
        {
            if (index >= 0 && index < component.Params.Output.Count) return (GH_Param)component.Params.Output[index];
            component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Output parameter {name ?? index.ToString()} does not exist");
            return null;
        }

        private bool Cast<T>(IGH_Param param, IGH_Goo goo, out T value)
        {
            if (GH_Convert.TryCast(goo, out value)) return true;
            if (goo != null)
                component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Invalid cast: {goo.TypeName} » {typeof(T).Name} ({param.NickName})");
            return false;
        }

        public bool GetData<T>(int index, ref T destination)
        {
            var param = Input(index, null);
            var list = param == null ? null : BranchOf(param, branch);
            if (list == null || list.Count == 0) return false;
            var goo = (IGH_Goo)list[System.Math.Min(item, list.Count - 1)];
            if (!Cast(param, goo, out T value)) return false;
            destination = value;
            return true;
        }

        public bool GetData<T>(string name, ref T destination) => GetData(component.Params.IndexOfInputParam(name), ref destination, name);

        private bool GetData<T>(int index, ref T destination, string name) =>
            index < 0 ? Input(index, name) != null : GetData(index, ref destination);

        public bool GetDataList<T>(int index, List<T> list)
        {
            var param = Input(index, null);
            var branchData = param == null ? null : BranchOf(param, branch);
            if (branchData == null || branchData.Count == 0) return false;
            foreach (IGH_Goo goo in branchData)
            {
                if (goo == null) list.Add(default);
                else if (Cast(param, goo, out T value)) list.Add(value);
            }
            return true;
        }

        public bool GetDataList<T>(string name, List<T> list)
        {
            int index = component.Params.IndexOfInputParam(name);
            return index < 0 ? Input(index, name) != null : GetDataList(index, list);
        }

        public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
        {
            tree = new GH_Structure<T>();
            var param = Input(index, null);
            if (param == null) return false;
            var data = param.VolatileData;
            foreach (var path in data.Paths)
            {
                var target = tree.EnsurePath(path);
                foreach (IGH_Goo goo in data.get_Branch(path))
                    target.Add(goo != null && Cast(param, goo, out T value) ? value : default);
            }
            return true;
        }

        public bool GetDataTree<T>(string name, out GH_Structure<T> tree) where T : IGH_Goo
        {
            int index = component.Params.IndexOfInputParam(name);
            if (index >= 0) return GetDataTree(index, out tree);
            tree = new GH_Structure<T>();
            Input(index, name);
            return false;
        }

        public GH_Path ParameterTargetPath(int index)
        {
            var param = index >= 0 && index < component.Params.Output.Count ? component.Params.Output[index] : null;
            return param != null && param.Access == GH_ParamAccess.list && growListPaths ? targetPath.AppendElement(item) : targetPath;
        }

        public bool SetData(int index, object data) => SetData(Output(index, null), data);
        public bool SetData(string name, object data) => SetData(Output(name), data);

        private bool SetData(GH_Param param, object data)
        {
            if (param == null) return false;
            param.Data.Append(param.Convert(data, true), targetPath);
            return true;
        }

        public bool SetDataList(int index, IEnumerable data) => SetDataList(Output(index, null), data);
        public bool SetDataList(string name, IEnumerable data) => SetDataList(Output(name), data);

        private bool SetDataList(GH_Param param, IEnumerable data)
        {
            if (param == null) return false;
            var target = param.Data.EnsurePath(growListPaths ? targetPath.AppendElement(item) : targetPath);
            if (data != null)
                foreach (var value in data) target.Add(param.Convert(value, true));
            return true;
        }

        public bool SetDataTree(int index, IGH_DataTree tree) => tree != null && SetTree(Output(index, null), tree.Paths, tree.Branch);
        public bool SetDataTree(int index, IGH_Structure tree) => tree != null && SetTree(Output(index, null), tree.Paths, tree.get_Branch);
        public bool SetDataTree(string name, IGH_DataTree tree) => tree != null && SetTree(Output(name), tree.Paths, tree.Branch);

        /// <summary>Merges by path: items are appended to what earlier iterations put there.</summary>
        private bool SetTree(GH_Param param, IList<GH_Path> paths, System.Func<GH_Path, IList> branchAt)
        {
            if (param == null) return false;
            foreach (var path in paths.ToList())
            {
                var target = param.Data.EnsurePath(path);
                foreach (var value in branchAt(path)) target.Add(param.Convert(value, true));
            }
            return true;
        }

        private GH_Param Output(string name) => Output(component.Params.IndexOfOutputParam(name), name);
    }
}
