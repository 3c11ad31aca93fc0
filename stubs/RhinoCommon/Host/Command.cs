// Stand-in for Rhino's Rhino.Commands (the CAD host is not rebuilt): a command registers itself when
// constructed (Rhino makes each plug-in command at load) and is run by name through RhinoApp.RunScript.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3 }

    public enum RunMode { Interactive = 0, Scripted = 1 }

    public abstract class Command
    {
        private static readonly List<Command> commands = new List<Command>();

        protected Command() { lock (commands) commands.Add(this); }

        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);

        internal static Command Find(string englishName)
        {
            lock (commands) return commands.LastOrDefault(c => string.Equals(c.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
