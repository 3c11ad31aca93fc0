// Stand-in for Rhino's Rhino.UI.Panels (the host's dockable panels are not rebuilt): panels are
// registered by class; opening one creates the class once and keeps the instance for the host.
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.PlugIns;

namespace Rhino.UI
{
    public static class Panels
    {
        private static readonly Dictionary<Guid, Type> registered = new Dictionary<Guid, Type>();
        private static readonly Dictionary<Guid, object> created = new Dictionary<Guid, object>();

        /// <summary>Registers a panel class; its id is the class's GUID (typeof(T).GUID).</summary>
        public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, Icon icon)
        {
            if (panelType == null) throw new ArgumentNullException(nameof(panelType));
            if (icon == null) throw new ArgumentNullException(nameof(icon));
            lock (registered) registered[panelType.GUID] = panelType;
        }

        /// <summary>Shows a registered panel, creating its class the first time.</summary>
        public static void OpenPanel(Guid panelId)
        {
            Type type;
            lock (registered)
            {
                if (created.ContainsKey(panelId) || !registered.TryGetValue(panelId, out type)) return;
            }
            EtoHost.HostEto.Install();
            var panel = EtoHost.HostEto.Run(() => (Eto.Forms.Control)Activator.CreateInstance(type));
            lock (registered) created[panelId] = panel;
            EtoHost.HostEto.Show(panel);
        }

        /// <summary>The instance OpenPanel created (for the host to show or drive), or null.</summary>
        public static object GetPanel(Guid panelId)
        {
            lock (registered) return created.TryGetValue(panelId, out var p) ? p : null;
        }
    }
}

namespace Rhino.UI.Controls
{
    /// <summary>Rhino's namespace of panel controls; the code imports it but uses none, so it holds only this marker.</summary>
    public static class NamespaceMarker { }
}
