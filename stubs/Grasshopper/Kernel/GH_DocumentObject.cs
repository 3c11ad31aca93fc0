// Stand-in for Grasshopper (hosted in Rhino, not rebuilt): the object bases under GH_Component (description, icon, menus, runtime messages).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;

namespace Grasshopper.Kernel
{
    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }

    [Flags]
    public enum GH_Exposure
    {
        hidden = -1, primary = 2, secondary = 4, tertiary = 8, quarternary = 16,
        quinary = 32, senary = 64, septenary = 128, obscure = 65536
    }

    public abstract class GH_InstanceDescription
    {
        protected GH_InstanceDescription(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory;
        }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public Guid InstanceGuid { get; } = Guid.NewGuid();
    }

    public abstract class GH_DocumentObject : GH_InstanceDescription
    {
        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        public abstract Guid ComponentGuid { get; }
        protected virtual Bitmap Icon => null;
        /// <summary>The icon as the component shows it (what the protected Icon gives).</summary>
        public Bitmap Icon_24x24 => Icon;
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual string HelpDescription => Description;
        /// <summary>The help text (what the protected HelpDescription gives).</summary>
        public virtual string HtmlHelp_Source() => HelpDescription;

        /// <summary>
        /// Write and Read store and load nothing in this stub and only return true, unlike
        /// Grasshopper, where they save and restore the object's own fields, such as its name,
        /// nickname and instance id.
        /// </summary>
        public virtual bool Write(GH_IWriter writer) => true;
        public virtual bool Read(GH_IReader reader) => true;

        /// <summary>Called when the object should be redrawn; nothing to draw here.</summary>
        public virtual void OnDisplayExpired(bool redraw) { }

        /// <summary>Fills the object's context menu (the host passes e.g. a ToolStripDropDownMenu).</summary>
        public virtual bool AppendMenuItems(ToolStripDropDown menu)
        {
            Menu_AppendObjectNameEx(menu);
            AppendAdditionalMenuItems(menu);
            Menu_AppendObjectHelp(menu);
            return true;
        }

        public virtual void AppendAdditionalMenuItems(ToolStripDropDown menu) { }

        protected void Menu_AppendObjectNameEx(ToolStripDropDown menu) => Menu_AppendItem(menu, NickName, null, false);
        /// <summary>
        /// The Help item gets no click handler in this stub, so choosing it does nothing, whereas
        /// in Grasshopper this item opens the object's help.
        /// </summary>
        protected void Menu_AppendObjectHelp(ToolStripDropDown menu) => Menu_AppendItem(menu, "Help…");

        public static ToolStripSeparator Menu_AppendSeparator(ToolStrip menu)
        {
            var separator = new ToolStripSeparator();
            menu.Items.Add(separator);
            return separator;
        }

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text) => Menu_AppendItem(menu, text, null, true, false);
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click) => Menu_AppendItem(menu, text, click, true, false);
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, bool enabled) => Menu_AppendItem(menu, text, click, enabled, false);

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, bool enabled, bool @checked)
        {
            var item = new ToolStripMenuItem(text) { Enabled = enabled, Checked = @checked };
            if (click != null) item.Click += click;
            menu.Items.Add(item);
            return item;
        }
    }

    public abstract class GH_ActiveObject : GH_DocumentObject
    {
        private readonly List<(GH_RuntimeMessageLevel Level, string Text)> messages = new List<(GH_RuntimeMessageLevel, string)>();

        protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        /// <summary>Disabled: a locked object is not solved.</summary>
        public bool Locked { get; set; }

        /// <summary>Records a message (identical ones once); safe from any thread.</summary>
        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            lock (messages)
                if (!messages.Contains((level, text))) messages.Add((level, text));
        }

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
        {
            lock (messages) return messages.Where(m => m.Level == level).Select(m => m.Text).ToList();
        }

        /// <summary>The highest level recorded (Blank when there are none).</summary>
        public GH_RuntimeMessageLevel RuntimeMessageLevel
        {
            get { lock (messages) return messages.Count == 0 ? GH_RuntimeMessageLevel.Blank : messages.Max(m => m.Level); }
        }

        public void ClearRuntimeMessages()
        {
            lock (messages) messages.Clear();
        }

        protected void Menu_AppendEnableItem(ToolStripDropDown menu) =>
            Menu_AppendItem(menu, "Enable", (s, e) => { Locked = !Locked; OnEnableChanged(); }, true, !Locked);

        protected void Menu_AppendRuntimeMessages(ToolStripDropDown menu)
        {
            List<(GH_RuntimeMessageLevel Level, string Text)> copy;
            lock (messages) copy = messages.ToList();
            foreach (var (level, text) in copy) Menu_AppendItem(menu, level + ": " + text, null, false);
        }

        protected virtual void OnEnableChanged() { }
    }
}
