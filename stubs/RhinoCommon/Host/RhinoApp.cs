// Stand-in for Rhino's RhinoApp (the CAD host is not rebuilt): command-line output goes to stdout;
// scripts are recorded and, when they name a loaded command, run it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino
{
    public static class RhinoApp
    {
        private static readonly List<string> scripts = new List<string>();

        /// <summary>The host version reported to the code (Rhino 8.x by default; a host may set it).</summary>
        public static Version Version { get; set; } = new Version(8, 14, 0, 0);

        /// <summary>The host has no separate UI thread that plug-in code must be sent to.</summary>
        public static bool InvokeRequired => false;

        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>Every script run so far, in order.</summary>
        public static IReadOnlyList<string> Scripts { get { lock (scripts) return scripts.ToArray(); } }

        /// <summary>Records the script; when its first word names a loaded command, runs that command on the active document.</summary>
        public static bool RunScript(string script, bool echo)
        {
            lock (scripts) scripts.Add(script);
            var name = (script ?? "").Trim().Split(' ').FirstOrDefault()?.TrimStart('-', '_', '!');
            var command = Commands.Command.Find(name);
            if (command == null) return false;
            return command.Run(RhinoDoc.ActiveDoc, Commands.RunMode.Interactive) == Commands.Result.Success;
        }
    }
}
