// Stand-in for Rhino's RhinoApp (the CAD host is not rebuilt): command-line output goes to stdout;
// a script is shown there and, when it names a loaded command, runs it.
using System;
using System.Linq;

namespace Rhino
{
    public static class RhinoApp
    {
        /// <summary>The host version reported to the code (Rhino 8.x by default; a host may set it).</summary>
        public static Version Version { get; set; } = new Version(8, 14, 0, 0);

        /// <summary>The host has no separate UI thread that plug-in code must be sent to.</summary>
        public static bool InvokeRequired => false;

        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>
        /// When the script's first word names a loaded command, runs that command on the active document.
        /// The script is written on the command line when echo is on, and always when it names one of
        /// Rhino's own commands (e.g. PackageManager), which the host does not have and which in Rhino
        /// would show its own prompts there.
        /// </summary>
        public static bool RunScript(string script, bool echo)
        {
            var text = (script ?? "").Trim();
            var command = Commands.Command.Find(text.Split(' ').FirstOrDefault()?.TrimStart('-', '_', '!'));
            if (echo || command == null) WriteLine("Command: " + text);
            if (command == null) return false;
            return command.Run(RhinoDoc.ActiveDoc, Commands.RunMode.Interactive) == Commands.Result.Success;
        }
    }
}
