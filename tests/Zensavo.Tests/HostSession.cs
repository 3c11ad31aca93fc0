using System;
using System.Diagnostics;
using System.IO;
using RhinoHost;
using Rhino.UI.EtoHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zensavo.Tests
{
    /// <summary>
    /// One examples/RhinoHost per test process (Rhino, its panel and its Eto platform are
    /// process-wide), driven by the same typed lines a user gives it.
    /// </summary>
    public static class HostSession
    {
        static Host host;
        static readonly StringWriter output = new StringWriter();

        public static Host Host
        {
            get
            {
                if (host == null)
                {
                    // The host keeps the plug-in's settings between starts: a test run keeps them in a folder of its own.
                    Environment.SetEnvironmentVariable("RHINOHOST_SETTINGS", Path.Combine(Path.GetTempPath(), "zensavo-tests-" + Guid.NewGuid().ToString("N")));
                    host = new Host(null, output);
                    host.Execute("Zensavo");
                    host.Execute("wait Tab \"");
                }
                return host;
            }
        }

        /// <summary>Runs the lines and returns what the host printed for them.</summary>
        public static string Run(params string[] lines)
        {
            var h = Host;
            var start = output.GetStringBuilder().Length;
            foreach (var line in lines) h.Execute(line);
            return output.ToString().Substring(start);
        }

        public static string Screen => HostEto.Dump();

        /// <summary>A later start: the host in a new process (same stored settings) with the file, given the typed lines; returns what it printed.</summary>
        public static string StartAgain(string file3dm, params string[] lines)
        {
            var exe = Path.Combine(Path.GetDirectoryName(typeof(Host).Assembly.Location), "RhinoHost.exe");
            var start = new ProcessStartInfo("mono", $"\"{exe}\" {(file3dm == null ? "" : "\"" + file3dm + "\"")}")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false
            };
            using (var process = Process.Start(start))
            {
                foreach (var line in lines) process.StandardInput.WriteLine(line);
                process.StandardInput.Close();
                var printed = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return printed;
            }
        }

        /// <summary>Runs the lines and returns what the program wrote on Rhino's command line (stdout) meanwhile.</summary>
        public static string RunAndReadCommandLine(params string[] lines)
        {
            var console = Console.Out;
            var commandLine = new StringWriter();
            Console.SetOut(commandLine);
            try { Run(lines); }
            finally { Console.SetOut(console); }
            return commandLine.ToString();
        }

        /// <summary>Everything the host printed since it started.</summary>
        public static string Output => output.ToString();

        /// <summary>Signs in as the user does: Sign In, copy the shown address, open it in a browser.</summary>
        public static void SignIn()
        {
            Run("click Account");
            if (Screen.Contains("Button \"Sign Out\"")) return;
            Run("click Sign In", "click Copy URL to Clipboard", "answer OK", "click Ok", "browse", "wait Harbour Lane");
        }

        /// <summary>Signs in and loads the variant of the seed project (again, when it has unsynced edits, which are dropped).</summary>
        public static void LoadVariant(string variant = "Option A")
        {
            SignIn();
            Run("click Project");
            if (ZensavoPanelState.Current.Variant?.Name != variant || !Screen.Contains("Button \"Sync\"")) Run("choose Harbour Lane", "choose " + variant);
            if (Screen.Contains("Button \"Load Variant\"")) Run("click Load Variant");
            else if (Screen.Contains("Label \"All synced with Zensavo!\"")) return;
            else Run("click Advanced", "click Force Reload");
            FinishLoad();
            Run("click Project");
        }

        /// <summary>Answers the offer to sync unsynced edits first with No and waits for the load.</summary>
        public static void FinishLoad()
        {
            if (HostEto.PendingMessageBox?.Caption == "Sync Changes") Run("answer No");
            Run("wait All synced with Zensavo!");
        }
    }
}
