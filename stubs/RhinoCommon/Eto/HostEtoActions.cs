// Stand-in for the Eto platform Rhino gives its plug-ins (a renderer is not rebuilt): the screen as text, and the user's actions on visible controls (click, check, choose, type, press a key).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Eto;
using Eto.Forms;

namespace Rhino.UI.EtoHost
{
    public static partial class HostEto
    {
        /// <summary>A visible control, its depth in the dump, and the tab page that must be selected first to reach it (null if it is on screen).</summary>
        sealed class Seen
        {
            public Control Control;
            public int Depth;
            public TabPage Via;
        }

        // Layout containers are not drawn as lines of their own.
        static bool IsLayout(Control c) => c is TableLayout || c is DynamicLayout || c is StackLayout || c is Scrollable
            || (c.GetType() == typeof(Panel));

        static IEnumerable<Control> Children(Control c)
        {
            switch (c)
            {
                case TabControl tabs: return tabs.Pages;
                case TableLayout table: return table.Rows.SelectMany(r => r.Cells).Select(cell => cell.Control).Where(x => x != null);
                case Panel panel: return panel.Content != null ? new[] { panel.Content } : Enumerable.Empty<Control>();
                case Container container: return container.Controls;
                default: return Enumerable.Empty<Control>();
            }
        }

        /// <summary>The visible controls under root, in screen order (pages other than the selected one come with Via set).</summary>
        static List<Seen> Walk(Control root, bool includeOtherTabs)
        {
            var list = new List<Seen>();
            void Visit(Control c, int depth, TabPage via)
            {
                if (c == null || (!c.Visible && !(c is TabPage))) return;
                var drawn = c == root || !IsLayout(c);
                list.Add(new Seen { Control = c, Depth = depth, Via = via });
                var childDepth = drawn ? depth + 1 : depth;
                if (c is TabControl tabs)
                {
                    // A hidden page has no tab to click, but if it is the selected one its content still shows.
                    var selected = tabs.SelectedPage;
                    foreach (var page in tabs.Pages.Where(p => p.Visible || p == selected))
                    {
                        list.Add(new Seen { Control = page, Depth = childDepth, Via = via });
                        if (page == selected) Visit(page.Content, childDepth + 1, via);
                        else if (includeOtherTabs) Visit(page.Content, childDepth + 1, via ?? page);
                    }
                    return;
                }
                foreach (var child in Children(c).ToList()) Visit(child, childDepth, via);
            }
            Visit(root, 0, null);
            return list;
        }

        static bool EffectivelyEnabled(Control c)
        {
            for (var x = c; x != null; x = x.Parent) if (!x.Enabled) return false;
            return true;
        }

        static string Quote(string s) => "\"" + (s ?? "").Replace("\r", "").Replace("\n", "\\n") + "\"";

        static string Describe(Control c, Control root)
        {
            var sb = new StringBuilder();
            switch (c)
            {
                case Dialog d: sb.Append("Dialog ").Append(d.GetType().Name); if (!string.IsNullOrEmpty(d.Title)) sb.Append(' ').Append(Quote(d.Title)); break;
                case TabPage p:
                    sb.Append("Tab ").Append(Quote(p.Text));
                    if ((p.Parent as TabControl)?.SelectedPage == p) sb.Append(p.Visible ? " [selected]" : " [selected, tab hidden]");
                    break;
                case CheckBox cb: sb.Append("CheckBox ").Append(cb.Checked == true ? "[x] " : cb.Checked == false ? "[ ] " : "[-] ").Append(Quote(cb.Text)); break;
                case Button b:
                    sb.Append("Button ").Append(Quote(b.Text));
                    if (string.IsNullOrEmpty(b.Text) && !string.IsNullOrEmpty(b.ToolTip)) sb.Append(" (tooltip ").Append(Quote(b.ToolTip)).Append(')');
                    break;
                case Label l: sb.Append("Label ").Append(Quote(l.Text)); break;
                case TextBox t: sb.Append("TextBox").Append(NameHint(t)).Append(" = ").Append(Quote(t.Text)); break;
                case ComboBox combo:
                    sb.Append("ComboBox").Append(NameHint(combo)).Append(" = ").Append(Quote(combo.SelectedIndex >= 0 ? ItemText(combo, combo.SelectedIndex) : combo.Text));
                    if (combo.SelectedIndex < 0) sb.Append(" (none selected)");
                    sb.Append(" items: [").Append(string.Join(", ", ItemTexts(combo).Select(Quote))).Append(']');
                    break;
                case ProgressBar bar:
                    sb.Append("ProgressBar ").Append(bar.Indeterminate ? "(indeterminate)" : $"{bar.Value} of {bar.MinValue}..{bar.MaxValue}");
                    break;
                case TabControl _: sb.Append("TabControl"); break;
                default: sb.Append(c.GetType().Name); break;
            }
            if (!(c is Dialog) && c != root && !EffectivelyEnabled(c)) sb.Append(" (disabled)");
            return sb.ToString();
        }

        static string NameHint(Control c) =>
            !string.IsNullOrEmpty(c.ID) ? " #" + c.ID : !string.IsNullOrEmpty(c.ToolTip) ? " (tooltip " + Quote(c.ToolTip) + ")" : "";

        static IEnumerable<string> ItemTexts(ListControl list)
        {
            var h = (IHostListHandler)list.Handler;
            return h.Items.Select(h.ItemText);
        }

        static string ItemText(ListControl list, int index) => ItemTexts(list).ElementAtOrDefault(index);

        /// <summary>
        /// The visible controls under root (default: everything on screen: the shown panels, the open
        /// dialogs and a message box waiting for an answer) as indented text, one control a line: type,
        /// text, value, checked/selected state, "(disabled)". Layout containers are left out; of a tab
        /// control only the selected page's content is written.
        /// </summary>
        public static string Dump(Control root = null)
        {
            return Run(() =>
            {
                var sb = new StringBuilder();
                var roots = root != null ? new List<Control> { root } : ShownPanels.Concat(OpenDialogs).ToList();
                foreach (var r in roots)
                    foreach (var seen in Walk(r, false))
                        if (seen.Control == r || !IsLayout(seen.Control))
                        {
                            if (seen.Control is Label l && string.IsNullOrEmpty(l.Text)) continue;
                            sb.Append(' ', seen.Depth * 2).AppendLine(Describe(seen.Control, r));
                        }
                if (root == null && pendingMessageBox != null) sb.AppendLine(pendingMessageBox.ToString());
                return sb.ToString();
            });
        }

        static bool TextMatches(string actual, string wanted, bool ignoreCase) =>
            actual != null && string.Equals(actual.Replace("&", ""), wanted, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

        /// <summary>The text a user would read on the control (tooltip for a button with only an image).</summary>
        static IEnumerable<string> Captions(Control c)
        {
            switch (c)
            {
                case TabPage p: yield return p.Text; break;
                case Button b: yield return b.Text; break;
                case CheckBox cb: yield return cb.Text; break;
            }
        }

        static Seen FindSeen(Control root, Func<Seen, bool> filter, Func<Seen, string, bool, bool> match, string wanted, string what)
        {
            var all = Walk(root, true).Where(filter).ToList();
            // Exact text first, then ignoring case, then the tooltip (a button with only an image);
            // a control on screen before one on another tab page.
            var matchers = new Func<Seen, bool, bool>[]
            {
                (s, ic) => match(s, wanted, ic),
                (s, ic) => s.Control is Button && TextMatches(s.Control.ToolTip, wanted, ic),
            };
            foreach (var m in matchers)
                foreach (var ignoreCase in new[] { false, true })
                    foreach (var onScreen in new[] { true, false })
                    {
                        var hit = all.FirstOrDefault(s => (s.Via == null) == onScreen && m(s, ignoreCase));
                        if (hit != null) return hit;
                    }
            throw new InvalidOperationException($"No visible {what} {Quote(wanted)}. On screen:\n{Dump(root)}");
        }

        static Control RootOrCurrent(Control root) =>
            root ?? CurrentRoot ?? throw new InvalidOperationException("Nothing is on screen: no panel shown (HostEto.Show) and no dialog open.");

        static void Reach(Seen seen)
        {
            if (seen.Via != null && seen.Via.Parent is TabControl tabs) tabs.SelectedPage = seen.Via;
        }

        static void RequireEnabled(Control c, string text)
        {
            if (!EffectivelyEnabled(c)) throw new InvalidOperationException($"{Describe(c, null)} is disabled, {Quote(text)} cannot be used.");
        }

        /// <summary>Finds a visible button, check box or tab page by its text (on another tab page too).</summary>
        public static Control Find(string text, Control root = null) => Run(() =>
            FindSeen(RootOrCurrent(root), s => s.Control is Button || s.Control is CheckBox || (s.Control is TabPage tp && tp.Visible),
                (s, w, ic) => Captions(s.Control).Any(t => TextMatches(t, w, ic)), text, "button, check box or tab").Control);

        /// <summary>
        /// Clicks as a user would: a button (Click), a check box (toggles it, CheckedChanged), a tab (selects
        /// it). A control on another tab page gets its tab selected first. If a message box waits for an
        /// answer, "OK", "Yes", "No" or "Cancel" answers it instead.
        /// </summary>
        public static void Click(string text, Control root = null)
        {
            Run(() =>
            {
                var box = pendingMessageBox;
                if (root == null && box != null)
                {
                    var choice = box.Choices.FirstOrDefault(r => string.Equals(HostMessageBox.ChoiceText(r), text, StringComparison.OrdinalIgnoreCase));
                    if (!box.Choices.Any(r => string.Equals(HostMessageBox.ChoiceText(r), text, StringComparison.OrdinalIgnoreCase)))
                        throw new InvalidOperationException($"A message box waits for an answer; it has no {Quote(text)} button: {box}");
                    box.Answer = choice;
                    return;
                }
                var r0 = RootOrCurrent(root);
                var seen = FindSeen(r0, s => s.Control is Button || s.Control is CheckBox || (s.Control is TabPage tp && tp.Visible),
                    (s, w, ic) => Captions(s.Control).Any(t => TextMatches(t, w, ic)), text, "button, check box or tab");
                Reach(seen);
                RequireEnabled(seen.Control, text);
                switch (seen.Control)
                {
                    case Button b: b.PerformClick(); break;
                    case CheckBox cb: cb.Checked = !(cb.Checked ?? false); break;
                    case TabPage p: ((TabControl)p.Parent).SelectedPage = p; break;
                }
            });
        }

        /// <summary>Sets a visible check box (found by its text) to the value, raising CheckedChanged if it changes.</summary>
        public static void SetChecked(string text, bool value, Control root = null)
        {
            Run(() =>
            {
                var seen = FindSeen(RootOrCurrent(root), s => s.Control is CheckBox, (s, w, ic) => TextMatches(((CheckBox)s.Control).Text, w, ic), text, "check box");
                Reach(seen);
                RequireEnabled(seen.Control, text);
                ((CheckBox)seen.Control).Checked = value;
            });
        }

        /// <summary>The text of the nearest visible label before the control, on the same screen.</summary>
        static string LabelBefore(List<Seen> all, Seen target)
        {
            var index = all.FindIndex(x => x.Control == target.Control);
            for (int i = index - 1; i >= 0; i--)
            {
                if (all[i].Control is Label l && !string.IsNullOrEmpty(l.Text)) return l.Text;
                if (!IsLayout(all[i].Control) && !(all[i].Control is Label)) return null;
            }
            return null;
        }

        /// <summary>A field matches by its ID, its tooltip or the label just before it.</summary>
        static bool FieldMatches(List<Seen> all, Seen s, string name, bool ignoreCase) =>
            TextMatches(s.Control.ID, name, ignoreCase) || TextMatches(s.Control.ToolTip, name, ignoreCase) || TextMatches(LabelBefore(all, s), name, ignoreCase);

        /// <summary>
        /// Chooses the item with that text in a visible combo box, raising SelectedIndexChanged and
        /// SelectedValueChanged. <paramref name="comboName"/> (its ID, tooltip or the label before it)
        /// picks the combo box; without it, the first one that has such an item.
        /// </summary>
        public static void Choose(string itemText, string comboName = null, Control root = null)
        {
            Run(() =>
            {
                var r0 = RootOrCurrent(root);
                var all = Walk(r0, true);
                var seen = FindSeen(r0, s => s.Control is ComboBox && (comboName == null || FieldMatches(all, s, comboName, true)),
                    (s, w, ic) => ItemTexts((ComboBox)s.Control).Any(t => TextMatches(t, w, ic)), itemText,
                    comboName == null ? "combo box with the item" : $"combo box {Quote(comboName)} with the item");
                Reach(seen);
                RequireEnabled(seen.Control, itemText);
                var combo = (ComboBox)seen.Control;
                var texts = ItemTexts(combo).ToList();
                var index = texts.FindIndex(t => TextMatches(t, itemText, false));
                if (index < 0) index = texts.FindIndex(t => TextMatches(t, itemText, true));
                combo.SelectedIndex = index;
            });
        }

        /// <summary>
        /// Types the text into a visible text box (or editable combo box), replacing its text and raising
        /// TextChanged. <paramref name="fieldName"/> (its ID, tooltip or the label before it) picks the
        /// box; without it, the focused text box, else the only visible one.
        /// </summary>
        public static void Type(string text, string fieldName = null, Control root = null)
        {
            Run(() =>
            {
                var r0 = RootOrCurrent(root);
                var all = Walk(r0, true);
                Seen seen;
                if (fieldName != null)
                    seen = FindSeen(r0, s => s.Control is TextBox || s.Control is ComboBox, (s, w, ic) => FieldMatches(all, s, w, ic), fieldName, "text box");
                else
                {
                    var boxes = all.Where(s => s.Control is TextBox).ToList();
                    seen = boxes.FirstOrDefault(s => s.Control == FocusedControl) ?? (boxes.Count == 1 ? boxes[0] : null);
                    if (seen == null) throw new InvalidOperationException($"{boxes.Count} visible text boxes: name one. On screen:\n{Dump(r0)}");
                }
                Reach(seen);
                RequireEnabled(seen.Control, fieldName ?? text);
                seen.Control.Focus();
                if (seen.Control is TextBox t) t.Text = text;
                else ((ComboBox)seen.Control).Text = text;
            });
        }

        /// <summary>
        /// Presses and releases a key in the target (default: the focused control of the current
        /// root, else the root): KeyDown and KeyUp go to it and then to each parent up to its window,
        /// as a platform routes them, until a handler sets Handled.
        /// </summary>
        public static void PressKey(Keys key, Control target = null)
        {
            Run(() =>
            {
                var root = CurrentRoot;
                var t = target ?? (FocusedControl != null && root != null && IsInside(FocusedControl, root) ? FocusedControl : root)
                    ?? throw new InvalidOperationException("Nothing is on screen to press a key in.");
                var keyData = key | KeyboardModifiers;
                var down = new KeyEventArgs(keyData, KeyEventType.KeyDown);
                for (var c = t; c != null && !down.Handled; c = c.Parent) ((Control.ICallback)((ICallbackSource)c).Callback).OnKeyDown(c, down);
                var up = new KeyEventArgs(keyData, KeyEventType.KeyUp);
                for (var c = t; c != null && !up.Handled; c = c.Parent) ((Control.ICallback)((ICallbackSource)c).Callback).OnKeyUp(c, up);
            });
        }

        /// <summary>Closes the innermost open dialog (or the given one), as the user closing its window.</summary>
        public static void CloseDialog(Dialog dialog = null)
        {
            Run(() =>
            {
                var d = dialog ?? OpenDialogs.LastOrDefault() ?? throw new InvalidOperationException("No dialog is open.");
                d.Close();
            });
        }
    }
}
