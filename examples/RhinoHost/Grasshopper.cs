// Grasshopper's part of the host: finds the component classes of the Grasshopper plug-in assembly
// as Grasshopper does, and runs the lines that place components, set and wire their inputs, solve
// them and print their outputs and runtime messages.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;

namespace RhinoHost
{
    /// <summary>
    /// Components are looked up by the id given at place time, so every other verb needs a place
    /// line first; parameters are addressed as id.name, e.g. b.Geometry.
    /// </summary>
    public class GrasshopperCanvas
    {
        /// <summary>
        /// Used only by Values, to find a layer's objects for "layer" items.
        /// </summary>
        readonly RhinoDoc doc;
        readonly TextWriter output;
        /// <summary>
        /// Built on the first Library call and kept for the rest of the run.
        /// </summary>
        Dictionary<string, Type> library;

        /// <summary>The placed components by the id given to them.</summary>
        public Dictionary<string, GH_Component> Components { get; } = new Dictionary<string, GH_Component>(StringComparer.OrdinalIgnoreCase);

        public GrasshopperCanvas(RhinoDoc doc, TextWriter output) { this.doc = doc; this.output = output; }

        /// <summary>Component types of the plug-in assembly by Name and NickName (Grasshopper makes one of each for its toolbar).</summary>
        Dictionary<string, Type> Library()
        {
            if (library != null) return library;
            library = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
            // A type is taken only if it is concrete and has a public parameterless constructor,
            // since each one is instantiated right below.
            foreach (var type in Assembly.Load("ZensavoGrasshopperPlugin").GetTypes()
                .Where(t => typeof(GH_Component).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null))
            {
                // The instance is made only to read its Name and NickName, and is then dropped.
                var proxy = (GH_Component)Activator.CreateInstance(type);
                // Keys ignore case and later writes overwrite earlier ones, so two types sharing a
                // name (even one's Name with another's NickName) leave only the one met last.
                library[proxy.NickName] = type;
                library[proxy.Name] = type;
            }
            return library;
        }

        /// <summary>place &lt;name&gt; as &lt;id&gt; | set &lt;id&gt;.&lt;input&gt; [{path}] = &lt;values&gt; | wire &lt;id&gt;.&lt;output&gt; -> &lt;id&gt;.&lt;input&gt; | solve &lt;id&gt; | print &lt;id&gt;</summary>
        public void Execute(string verb, string rest)
        {
            // A verb not listed here does nothing and raises no error.
            switch (verb)
            {
                case "place":
                    var name = Before(rest, " as ");
                    // Plug-in components are tried before floating parameter kinds, so a plug-in
                    // component named e.g. Curve would be placed instead of the parameter. Without
                    // " as " the id is the empty string, and placing under an id already used
                    // replaces that component without moving its wires.
                    if (Library().TryGetValue(name, out var type)) Components[After(rest, " as ")] = (GH_Component)Activator.CreateInstance(type);
                    else if (ParamComponent.Kinds.Contains(name, StringComparer.OrdinalIgnoreCase)) Components[After(rest, " as ")] = ParamComponent.Create(name);
                    else throw new ArgumentException("No component named " + name);
                    break;
                case "set":
                    // Before takes the text up to the first "=", so values may contain "=" but the
                    // target may not. Example: "b.Geometry {0;1}" gives group 1 "b.Geometry" and
                    // group 2 "{0;1}"; without braces group 2 fails and the path becomes {0}.
                    var target = Regex.Match(Before(rest, "="), @"^(.*?)\s*(\{[\d;\s]*\})?\s*$");
                    var (component, input) = Param(target.Groups[1].Value, true);
                    var path = target.Groups[2].Success ? Path(target.Groups[2].Value) : new GH_Path(0);
                    // Wires are dropped so the typed values become the input's only data; a later
                    // wire line adds a source again.
                    input.RemoveAllSources();
                    // With an explicit path only that branch is emptied, so several set lines can
                    // fill several branches; without one, all branches go. The ?. covers a branch
                    // that does not exist yet.
                    if (target.Groups[2].Success) input.VolatileData.get_Branch(path)?.Clear(); else input.ClearData();
                    input.AddVolatileDataList(path, Values(After(rest, "=")));
                    // Passing false only marks the component as out of date; the computing happens
                    // in solve.
                    component.ExpireSolution(false);
                    break;
                case "wire":
                    var (_, from) = Param(Before(rest, "->"), false);
                    var (to, into) = Param(After(rest, "->"), true);
                    // AddSource adds to any sources already there, so wiring twice into one input
                    // feeds it from both.
                    into.AddSource(from);
                    to.ExpireSolution(false);
                    break;
                case "solve":
                    var solved = Component(rest);
                    solved.ExpireSolution(false);
                    solved.ComputeData();
                    break;
                case "print":
                    Print(rest);
                    break;
            }
        }

        /// <summary>
        /// Ids are trimmed and, through the dictionary's comparer, matched ignoring case; an
        /// unknown id throws ArgumentException.
        /// </summary>
        GH_Component Component(string id) =>
            Components.TryGetValue(id.Trim(), out var c) ? c : throw new ArgumentException("No component placed as " + id.Trim());

        (GH_Component, IGH_Param) Param(string text, bool input)
        {
            text = text.Trim();
            // The id ends at the first dot, so an id holding a dot cannot be addressed. With no
            // dot at all, dot is -1 and the whole text is used both as the id and as the parameter
            // name.
            var dot = text.IndexOf('.');
            var component = Component(dot < 0 ? text : text.Substring(0, dot));
            var name = text.Substring(dot + 1).Trim();
            var list = input ? component.Params.Input : component.Params.Output;
            // Matching goes from strict to loose: exact Name, then exact NickName, then Name with
            // its spaces trimmed ignoring case, so a name like "Geometry " can be typed as
            // geometry.
            var param = list.FirstOrDefault(p => p.Name == name) ?? list.FirstOrDefault(p => p.NickName == name)
                ?? list.FirstOrDefault(p => string.Equals(p.Name.Trim(), name, StringComparison.OrdinalIgnoreCase));
            if (param == null) throw new ArgumentException($"{component.Name} has no {(input ? "input" : "output")} {name}");
            return (component, param);
        }

        /// <summary>
        /// "{0;1}" gives the path {0;1}; each number is parsed with the invariant culture.
        /// </summary>
        static GH_Path Path(string text) =>
            new GH_Path(text.Trim('{', '}', ' ').Split(';').Select(s => int.Parse(s.Trim(), CultureInfo.InvariantCulture)).ToArray());

        /// <summary>
        /// Items separated by ";": true/false, numbers, "quoted" or plain text, points (x,y,z) (x,y,z) … as one
        /// polyline curve, or "layer &lt;full path&gt;" for the geometry of the document's objects on that layer.
        /// </summary>
        List<object> Values(string text)
        {
            text = text.Trim();
            if (text.StartsWith("layer ", StringComparison.OrdinalIgnoreCase))
            {
                var layerPath = text.Substring(6).Trim();
                // The -1 is what FindByFullPath returns when no layer has that full path, e.g.
                // "Plans::Walls".
                var index = doc.Layers.FindByFullPath(layerPath, -1);
                if (index < 0) throw new ArgumentException("No layer " + layerPath);
                // Every object on the layer becomes one item holding its geometry as it is.
                return doc.Objects.FindByLayer(doc.Layers[index]).Select(o => (object)o.Geometry).ToList();
            }
            var values = new List<object>();
            // At each position a quoted string is tried before plain text, so 1;"x;y";true gives
            // three items: 1.0, x;y and true. Items that are empty after trimming are dropped.
            foreach (var item in Regex.Matches(text, "\"[^\"]*\"|[^;]+").Cast<Match>().Select(m => m.Value.Trim()).Where(s => s.Length > 0))
            {
                // Each bracket is one point; commas separate coordinates, so decimals need a dot,
                // and (3,4) gets Z 0.
                var points = Regex.Matches(item, @"\(([^)]*)\)").Cast<Match>()
                    .Select(m => m.Groups[1].Value.Split(',').Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray())
                    .Select(c => new Point3d(c[0], c[1], c.Length > 2 ? c[2] : 0)).ToList();
                // The order decides the type: one point stays a Point3d, two or more make a
                // polyline that closes only if the last point repeats the first, then true/false,
                // then numbers, always as double, and finally text with its quotes removed.
                if (points.Count == 1) values.Add(points[0]);
                else if (points.Count > 1) values.Add(new PolylineCurve(points));
                else if (bool.TryParse(item, out var b)) values.Add(b);
                else if (double.TryParse(item, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) values.Add(d);
                else values.Add(item.Trim('"'));
            }
            return values;
        }

        void Print(string id)
        {
            var component = Component(id);
            // A component with no message prints "b (Name):"; TrimEnd takes off the trailing colon
            // and space.
            output.WriteLine($"{id.Trim()} ({component.Name}): {component.Message}".TrimEnd(' ', ':'));
            foreach (var param in component.Params.Output)
            {
                output.WriteLine($"  {param.Name}:");
                // One line per branch: its path, its item count, and the items joined by " | ".
                foreach (var path in param.VolatileData.Paths)
                    output.WriteLine($"    {path} ({param.VolatileData.get_Branch(path).Count}): " +
                        string.Join(" | ", param.VolatileData.get_Branch(path).Cast<IGH_Goo>().Select(Describe)));
            }
            // Runtime messages follow the outputs, errors first, then warnings, then remarks.
            foreach (GH_RuntimeMessageLevel level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark })
                foreach (var message in component.RuntimeMessages(level))
                    output.WriteLine($"  {level}: {message}");
        }

        /// <summary>Geometry with its bounding box, the rest as the goo writes itself.</summary>
        static string Describe(IGH_Goo goo)
        {
            if (goo == null) return "<null>";
            // A curve that is a polyline is shown by closedness, point count and box.
            if (goo is GH_Curve curve && curve.Value != null && curve.Value.TryGetPolyline(out var polyline))
                return $"Polyline {(curve.Value.IsClosed ? "closed " : "")}{polyline.Count} points " + Box(curve.Boundingbox);
            // Points and planes skip this and print their own text, so their coordinates show.
            if (goo is IGH_GeometricGoo geometry && !(goo is GH_Point) && !(goo is GH_Plane))
                return goo.TypeName + " " + Box(geometry.Boundingbox);
            var text = goo.ToString();
            // Text over 200 characters is cut to 200 and ends with an ellipsis.
            return text.Length > 200 ? text.Substring(0, 200) + "…" : text;
        }

        /// <summary>
        /// Coordinates keep at most one decimal: a box from (0,0,0) to (12.345,3,0) prints as
        /// [0,0,0 to 12.3,3,0]; an invalid box prints [empty].
        /// </summary>
        static string Box(BoundingBox box) => box.IsValid
            ? string.Format(CultureInfo.InvariantCulture, "[{0:0.#},{1:0.#},{2:0.#} to {3:0.#},{4:0.#},{5:0.#}]", box.Min.X, box.Min.Y, box.Min.Z, box.Max.X, box.Max.Y, box.Max.Z)
            : "[empty]";

        /// <summary>
        /// Both split at the first occurrence and trim; Before returns the whole text when the
        /// separator is missing, After returns the empty string.
        /// </summary>
        static string Before(string s, string separator) { var i = s.IndexOf(separator, StringComparison.Ordinal); return (i < 0 ? s : s.Substring(0, i)).Trim(); }
        static string After(string s, string separator) { var i = s.IndexOf(separator, StringComparison.Ordinal); return i < 0 ? "" : s.Substring(i + separator.Length).Trim(); }
    }

    /// <summary>
    /// A floating parameter (Curve, Number, Text …) as placed on the canvas: what is set on it, e.g. the
    /// objects of a layer it references, goes out on its wire as it is.
    /// </summary>
    public class ParamComponent : GH_Component
    {
        /// <summary>
        /// Each kind must match a GH_ParamManager method named Add&lt;Kind&gt;Parameter, e.g.
        /// AddCurveParameter, since Add finds that method by name.
        /// </summary>
        public static readonly string[] Kinds = { "Text", "Number", "Integer", "Boolean", "Curve", "Brep", "Mesh", "Point", "Plane", "Geometry", "Generic" };
        /// <summary>
        /// Create sets this before construction and the parameter registration run by the base
        /// constructor reads it; ThreadStatic keeps threads creating at once from seeing each
        /// other's kind.
        /// </summary>
        [ThreadStatic] static string creating;

        ParamComponent() : base(creating, creating, "Floating " + creating + " parameter", "Params", "Primitive") { }

        public static ParamComponent Create(string kind)
        {
            // Turns the typed kind into its listed spelling, so "curve" still finds
            // AddCurveParameter; an unlisted kind makes First throw InvalidOperationException.
            creating = Kinds.First(k => string.Equals(k, kind, StringComparison.OrdinalIgnoreCase));
            return new ParamComponent();
        }

        /// <summary>
        /// Every kind shares this one Guid.
        /// </summary>
        public override Guid ComponentGuid => new Guid("5B0F6C2E-3D0A-4C69-9B6F-1E2D3C4B5A69");

        /// <summary>
        /// For "Curve" this calls AddCurveParameter("Curve", "C", "Curve", tree), so input and
        /// output are both named after the kind and carry whole trees.
        /// </summary>
        static void Add(GH_ParamManager manager) =>
            manager.GetType().GetMethod("Add" + creating + "Parameter").Invoke(manager, new object[] { creating, creating.Substring(0, 1), creating, GH_ParamAccess.tree });

        /// <summary>
        /// Optional, so an empty input does not block the solve with a missing-data warning.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager) { Add(pManager); pManager[0].Optional = true; }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager) => Add(pManager);

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The whole tree is handed to the output with its paths and goo unchanged.
            DA.GetDataTree(0, out GH_Structure<IGH_Goo> tree);
            DA.SetDataTree(0, tree);
        }
    }
}
