// Stand-in for Rhino's PlugIn (the CAD host is not rebuilt): a plug-in is known by its assembly's
// [assembly: Guid]; loading makes the plug-in and its commands and calls OnLoad, as Rhino does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success = 1, ErrorShowDialog = 0, ErrorNoDialog = -1 }

    public abstract class PlugIn
    {
        private static readonly List<PlugIn> plugIns = new List<PlugIn>();

        protected PlugIn()
        {
            Settings = new PersistentSettings(Id);
            lock (plugIns) plugIns.Add(this);
        }

        public Guid Id => AssemblyId(GetType().Assembly);

        /// <summary>The assembly title, else the assembly name (as Rhino names plug-ins).</summary>
        public string Name
        {
            get
            {
                var asm = GetType().Assembly;
                var title = asm.GetCustomAttribute<AssemblyTitleAttribute>()?.Title;
                return string.IsNullOrEmpty(title) ? asm.GetName().Name : title;
            }
        }

        public PersistentSettings Settings { get; }

        /// <summary>Nothing left to do: the settings file is written whenever a setting changes.</summary>
        public void SaveSettings() { }

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        /// <summary>
        /// The plug-in whose assembly carries this Guid. A plug-in assembly already in the process but
        /// not yet made is made now (Rhino loads plug-ins before their code runs).
        /// </summary>
        public static PlugIn Find(Guid pluginId)
        {
            lock (plugIns)
            {
                var found = plugIns.FirstOrDefault(p => p.Id == pluginId);
                if (found != null) return found;
            }
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => AssemblyId(a) == pluginId);
            var type = asm == null ? null : PlugInType(asm);
            return type == null ? null : (PlugIn)Activator.CreateInstance(type);
        }

        /// <summary>The file of the loaded plug-in with this name, or null.</summary>
        public static string PathFromName(string pluginName)
        {
            lock (plugIns) return plugIns.FirstOrDefault(p => p.Name == pluginName)?.GetType().Assembly.Location;
        }

        /// <summary>
        /// Host entry: makes the plug-in class and every command class in the assembly, then calls
        /// OnLoad. Returns its result; errorMessage carries OnLoad's message.
        /// </summary>
        public static LoadReturnCode LoadPlugIn(Assembly assembly, out string errorMessage)
        {
            errorMessage = "";
            var type = PlugInType(assembly) ?? throw new ArgumentException("No PlugIn class in " + assembly.FullName);
            PlugIn plugIn;
            lock (plugIns) plugIn = plugIns.FirstOrDefault(p => p.GetType() == type);
            plugIn = plugIn ?? (PlugIn)Activator.CreateInstance(type);
            foreach (var c in assembly.GetTypes().Where(t => typeof(Commands.Command).IsAssignableFrom(t) && !t.IsAbstract))
                Activator.CreateInstance(c);
            return plugIn.OnLoad(ref errorMessage);
        }

        private static Type PlugInType(Assembly asm)
        {
            try { return asm.GetTypes().FirstOrDefault(t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract); }
            catch (ReflectionTypeLoadException) { return null; }
        }

        private static Guid AssemblyId(Assembly asm)
        {
            try
            {
                var attr = asm.GetCustomAttribute<GuidAttribute>();
                return attr != null && Guid.TryParse(attr.Value, out var g) ? g : Guid.Empty;
            }
            catch (Exception) { return Guid.Empty; }
        }
    }
}
