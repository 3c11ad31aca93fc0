// Does Rhino's part and no more: makes the document (from a .3dm file or empty in millimetres),
// loads the plug-in as Rhino does, and runs typed lines: commands, Import, Save, and the user's clicks,
// choices and typing on the panel and its dialogs (through the stand-in Eto platform).
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.PlugIns;
using Rhino.UI.EtoHost;

namespace RhinoHost
{
    /// <summary>
    /// Each line's first word picks the action; anything unknown runs as a Rhino command, and most
    /// lines then wait for the program to be idle and report errors gathered meanwhile.
    /// </summary>
    public class Host
    {
        public RhinoDoc Doc { get; }
        public TextWriter Out { get; }
        /// <summary>
        /// The limit for every wait: idle, a message box to answer, or a wait line.
        /// </summary>
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(120);
        GrasshopperCanvas canvas;
        /// <summary>Grasshopper's canvas: the components placed by the place/set/wire/solve/print lines.</summary>
        public GrasshopperCanvas Canvas => canvas ?? (canvas = new GrasshopperCanvas(Doc, Out));

        /// <summary>
        /// The Eto platform is installed and put in its modal mode before the document and the
        /// plug-in are created.
        /// </summary>
        public Host(string file3dm, TextWriter output)
        {
            Out = output;
            HostEto.Install();
            HostEto.ModalMode = HostModalMode.WaitForHost;
            Doc = RhinoDoc.Create(file3dm);
            // A new document is set to millimetres; an opened file keeps its own units.
            if (file3dm == null) Doc.ModelUnitSystem = UnitSystem.Millimeters;
            var code = PlugIn.LoadPlugIn(Assembly.Load("Zensavo"), out var error);
            // TrimEnd removes the space left when error is empty.
            Out.WriteLine($"Zensavo plug-in loaded: {code} {error}".TrimEnd());
        }

        /// <summary>Runs one typed line and waits until the program is idle again.</summary>
        public void Execute(string line)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are skipped.
            if (line.Length == 0 || line.StartsWith("#")) return;
            var space = line.IndexOf(' ');
            var verb = space < 0 ? line : line.Substring(0, space);
            var rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            // Only the verb is lowercased; the rest keeps its case.
            switch (verb.ToLowerInvariant())
            {
                // Settling first makes the dump show the state after pending work; it returns
                // without a second settle.
                case "show": Settle(); Out.Write(HostEto.Dump()); return;
                // Panel actions are posted and then awaited by Settle below, so their effects are
                // finished before the next line runs.
                case "click": HostEto.Post(() => HostEto.Click(rest)); break;
                // "check Name = off" unchecks; any other value, or no " = " at all, which makes
                // After null, checks.
                case "check": HostEto.Post(() => HostEto.SetChecked(Before(rest, " = "), After(rest, " = ") != "off")); break;
                // Both split at the last " in ", so only the text before it may itself contain "
                // in ".
                case "choose": HostEto.Post(() => HostEto.Choose(Before(rest, " in "), After(rest, " in "))); break;
                case "type": HostEto.Post(() => HostEto.Type(Before(rest, " in "), After(rest, " in "))); break;
                // Key names match ignoring case; an unknown one throws, and Main prints the error.
                case "key": HostEto.Post(() => HostEto.PressKey((Keys)Enum.Parse(typeof(Keys), rest, true))); break;
                case "close": HostEto.Post(() => HostEto.CloseDialog()); break;
                case "answer":
                    HostEto.WaitUntil(() => HostEto.PendingMessageBox != null, Timeout);
                    HostEto.AnswerMessageBox((DialogResult)Enum.Parse(typeof(DialogResult), rest, true)); break;
                // Without an address the clipboard text is read on the UI thread and opened.
                case "browse": Browse(rest.Length > 0 ? rest : HostEto.Run(() => Clipboard.Instance.Text)); break;
                case "import": Out.WriteLine(Doc.Import(rest) ? "Imported " + rest : "Import failed: " + rest); break;
                case "save": Out.WriteLine(Doc.SaveAs(rest) ? "Saved " + rest : "Save failed: " + rest); break;
                // False changes the unit system without scaling the geometry.
                case "units": Doc.AdjustModelUnitSystem((UnitSystem)Enum.Parse(typeof(UnitSystem), rest, true), false); break;
                case "select": Out.WriteLine($"Selected {Doc.Objects.FindByLayer(Doc.Layers.FindIndex(Doc.Layers.FindByFullPath(rest, -1))).Count(o => o.Select(true) > 0)} objects"); break;
                case "sources": Rhino.ApplicationSettings.PackageManagerSettings.Sources = rest; break;
                case "clipboard": Out.WriteLine(HostEto.Run(() => Clipboard.Instance.Text)); return;
                case "layers":
                    foreach (var layer in Doc.Layers.Where(l => !l.IsDeleted))
                        Out.WriteLine($"{layer.FullPath} ({Doc.Objects.FindByLayer(layer).Length} objects)");
                    return;
                case "redraw": Doc.Views.Redraw(); foreach (var call in DisplayPipeline.LastFrame) Out.WriteLine(call); return;
                // The verb is passed lowercased because the canvas switch matches lowercase only.
                case "place": case "set": case "wire": case "solve": case "print": Canvas.Execute(verb.ToLowerInvariant(), rest); break;
                case "wait":
                    // On timeout this prints a line and continues with the next one.
                    if (!HostEto.WaitUntil(() => HostEto.Dump().Contains(rest), Timeout)) Out.WriteLine("Timed out waiting for: " + rest);
                    break;
                // The whole line, verb included, runs as a Rhino script with echo on.
                default: HostEto.Run(() => RhinoApp.RunScript(line, true)); break;
            }
            Settle();
        }

        void Settle()
        {
            HostEto.WaitIdle(Timeout);
            // Errors come from other threads, so the list is read and cleared under its own lock.
            lock (HostEto.Errors)
            {
                foreach (var e in HostEto.Errors) Out.WriteLine("Error: " + e.Message);
                HostEto.Errors.Clear();
            }
        }

        /// <summary>Opens the address as the user's browser would (the sign-in page approves at once).</summary>
        void Browse(string url)
        {
            using (var client = new HttpClient())
            {
                // The call blocks until the response arrives; HttpClient follows redirects, so the
                // printed address is the last one reached, without its query.
                var response = client.GetAsync(url).Result;
                Out.WriteLine($"Browser: {(int)response.StatusCode} {response.RequestMessage.RequestUri.GetLeftPart(UriPartial.Path)}");
            }
        }

        /// <summary>
        /// Unlike the canvas helpers these split at the last occurrence and do not trim; After
        /// gives null when the separator is missing.
        /// </summary>
        static string Before(string s, string separator) { var i = s.LastIndexOf(separator, StringComparison.Ordinal); return i < 0 ? s : s.Substring(0, i); }
        static string After(string s, string separator) { var i = s.LastIndexOf(separator, StringComparison.Ordinal); return i < 0 ? null : s.Substring(i + separator.Length); }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            // The first argument, if any, is the .3dm file to open.
            var host = new Host(args.FirstOrDefault(), Console.Out);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try { host.Execute(line); }
                catch (Exception e) { Console.WriteLine("Error: " + (e.InnerException ?? e).Message); }
            }
            // Exits the process even if other threads are still running once input ends.
            Environment.Exit(0);
            return 0;
        }
    }
}
