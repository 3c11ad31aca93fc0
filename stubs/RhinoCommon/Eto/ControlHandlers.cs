// Stand-in for the Eto platform Rhino gives its plug-ins (a renderer is not rebuilt): the control handlers, which keep each control's state and raise its events.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Eto;
using Eto.Drawing;
using Eto.Forms;

namespace Rhino.UI.EtoHost
{
    /// <summary>The border of a native control: four settable sides, as ZensavoEtoButton edits them through ControlObject.</summary>
    public class HostThickness
    {
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    /// <summary>What a control handler hands out as ControlObject (the "native" control): only a border.</summary>
    public class HostNativeControl
    {
        public HostThickness BorderThickness { get; set; } = new HostThickness();
    }

    /// <summary>Shared base of every control handler: visibility, enabled state, size, tooltip, focus, load/shown.</summary>
    public class HostControlHandler<TWidget, TCallback> : WidgetHandler<HostNativeControl, TWidget, TCallback>, Control.IHandler
        where TWidget : Control
    {
        bool enabled = true, visible = true;
        Size size = new Size(-1, -1);
        internal bool IsLoaded;

        protected override HostNativeControl CreateControl() => new HostNativeControl();
        Control.ICallback ControlCallback => (Control.ICallback)((ICallbackSource)Widget).Callback;

        public Color BackgroundColor { get; set; }
        public Size Size { get => size; set => size = value; }
        public int Width { get => size.Width; set => size = new Size(value, size.Height); }
        public int Height { get => size.Height; set => size = new Size(size.Width, value); }
        public string ToolTip { get; set; }
        public virtual bool Enabled
        {
            get => enabled;
            set { if (enabled == value) return; enabled = value; ControlCallback.OnEnabledChanged(Widget, EventArgs.Empty); }
        }
        public bool Visible
        {
            get => visible;
            set
            {
                if (visible == value) return;
                visible = value;
                if (value && IsLoaded) ControlCallback.OnShown(Widget, EventArgs.Empty);
            }
        }
        public bool HasFocus => HostEto.FocusedControl == Widget;
        /// <summary>
        /// Focus only records the widget in HostEto.FocusedControl, and no GotFocus or LostFocus
        /// event is raised, whereas on a platform moving the focus fires those events.
        /// </summary>
        public void Focus() => HostEto.FocusedControl = Widget;

        public void OnPreLoad(EventArgs e) { }
        public void OnLoad(EventArgs e) { IsLoaded = true; }
        public void OnLoadComplete(EventArgs e) { if (visible) ControlCallback.OnShown(Widget, EventArgs.Empty); }
        public void OnUnLoad(EventArgs e) { IsLoaded = false; }
        public void SetParent(Container oldParent, Container newParent) { }

        // Layout, painting, drag and drop and gestures do nothing without a renderer.
        public void Invalidate(bool invalidateChildren) { }
        public void Invalidate(Rectangle rect, bool invalidateChildren) { }
        public void SuspendLayout() { }
        public void ResumeLayout() { }
        public void UpdateLayout() { }
        public void MapPlatformCommand(string systemCommand, Command command) { }
        /// <summary>
        /// Points pass through unchanged in both directions, whereas a platform maps them between
        /// control and screen coordinates.
        /// </summary>
        public PointF PointFromScreen(PointF point) => point;
        public PointF PointToScreen(PointF point) => point;
        public void DoDragDrop(DataObject data, DragEffects allowedEffects, Image image, PointF cursorOffset) { }
        public Window GetNativeParentWindow() => Widget.ParentWindow;
        /// <summary>
        /// availableSize and any content are ignored: the result is the set Size with each negative
        /// side raised to 0. So a control left at the -1 by -1 default reports 0 by 0, whereas a
        /// platform measures the control and its content.
        /// </summary>
        public SizeF GetPreferredSize(SizeF availableSize) => new SizeF(Math.Max(size.Width, 0), Math.Max(size.Height, 0));
        /// <summary>
        /// Capture always fails here, and IsMouseCaptured stays false, whereas a platform can take
        /// the mouse.
        /// </summary>
        public bool CaptureMouse() => false;
        public void ReleaseMouseCapture() { }
        public void AddGesture(Gesture item) { }
        public void ClearGestures() { }
        public void RemoveGesture(Gesture item) { }
        public IEnumerable<string> SupportedPlatformCommands => Enumerable.Empty<string>();
        /// <summary>
        /// Always 0,0 rather than the control's place within its parent.
        /// </summary>
        public Point Location => Point.Empty;
        public Cursor Cursor { get; set; }
        public int TabIndex { get; set; }
        public bool TabStop { get; set; } = true;
        public virtual IEnumerable<Control> VisualControls => Enumerable.Empty<Control>();
        public bool AllowDrop { get; set; }
        public bool IsMouseCaptured => false;
        public ContextMenu ContextMenu { get; set; }
        public Font Font { get; set; }
    }

    public class HostContainerHandler<TWidget, TCallback> : HostControlHandler<TWidget, TCallback>, Container.IHandler
        where TWidget : Container
    {
        public Size ClientSize { get => Size; set => Size = value; }
        public bool RecurseToChildren => true;
    }

    public class HostPanelHandler<TWidget, TCallback> : HostContainerHandler<TWidget, TCallback>, Panel.IHandler
        where TWidget : Panel
    {
        public Control Content { get; set; }
        public Padding Padding { get; set; }
        public Size MinimumSize { get; set; }
        public override IEnumerable<Control> VisualControls => Content != null ? new[] { Content } : Enumerable.Empty<Control>();
    }

    public class PanelHandler : HostPanelHandler<Panel, Panel.ICallback>, Panel.IHandler { }

    public class ScrollableHandler : HostPanelHandler<Scrollable, Scrollable.ICallback>, Scrollable.IHandler
    {
        /// <summary>
        /// Nothing is measured. ScrollSize holds only what was last set and UpdateScrollSizes does
        /// nothing, whereas a platform derives the scroll size from the content.
        /// </summary>
        public void UpdateScrollSizes() { }
        public Point ScrollPosition { get; set; }
        public Size ScrollSize { get; set; }
        public BorderType Border { get; set; }
        public Rectangle VisibleRect => new Rectangle(ScrollPosition, Size);
        public bool ExpandContentWidth { get; set; } = true;
        public bool ExpandContentHeight { get; set; } = true;
        public float MinimumZoom { get; set; } = 1;
        public float MaximumZoom { get; set; } = 1;
        public float Zoom { get; set; } = 1;
    }

    public class TabPageHandler : HostPanelHandler<TabPage, Panel.ICallback>, TabPage.IHandler
    {
        public string Text { get; set; }
        public Image Image { get; set; }
    }

    /// <summary>A grid of cells; the children are read back row by row for the text dump.</summary>
    public class TableLayoutHandler : HostContainerHandler<TableLayout, Control.ICallback>, TableLayout.IHandler
    {
        Control[,] cells = new Control[0, 0];
        readonly Dictionary<int, bool> columnScale = new Dictionary<int, bool>(), rowScale = new Dictionary<int, bool>();

        public void CreateControl(int columns, int rows) => cells = new Control[columns, rows];
        public bool GetColumnScale(int column) => columnScale.TryGetValue(column, out var s) && s;
        public void SetColumnScale(int column, bool scale) => columnScale[column] = scale;
        public bool GetRowScale(int row) => rowScale.TryGetValue(row, out var s) && s;
        public void SetRowScale(int row, bool scale) => rowScale[row] = scale;
        public Size Spacing { get; set; }
        public Padding Padding { get; set; }
        public void Update() { }
        public void Add(Control control, int x, int y) => cells[x, y] = control;
        public void Move(Control control, int x, int y) { Remove(control); cells[x, y] = control; }
        public void Remove(Control control)
        {
            for (int x = 0; x < cells.GetLength(0); x++)
                for (int y = 0; y < cells.GetLength(1); y++)
                    if (cells[x, y] == control) cells[x, y] = null;
        }
        /// <summary>The controls row by row, left to right.</summary>
        public IEnumerable<Control> Cells
        {
            get
            {
                for (int y = 0; y < cells.GetLength(1); y++)
                    for (int x = 0; x < cells.GetLength(0); x++)
                        if (cells[x, y] != null) yield return cells[x, y];
            }
        }
        public override IEnumerable<Control> VisualControls => Cells;
    }

    /// <summary>Pages in order and the selected index; selecting raises SelectedIndexChanged.</summary>
    public class TabControlHandler : HostContainerHandler<TabControl, TabControl.ICallback>, TabControl.IHandler
    {
        readonly List<TabPage> pages = new List<TabPage>();
        int selected = -1;
        public IReadOnlyList<TabPage> Pages => pages;

        public void InsertTab(int index, TabPage page)
        {
            pages.Insert(index, page);
            if (selected < 0) SelectedIndex = 0;
            else if (index <= selected) selected++;
        }
        public void ClearTabs() { pages.Clear(); SelectedIndex = -1; }
        public void RemoveTab(int index, TabPage page)
        {
            pages.RemoveAt(index);
            if (index < selected) selected--;
            else if (index == selected) { selected = -2; SelectedIndex = Math.Min(index, pages.Count - 1); }
        }
        public int SelectedIndex
        {
            get => selected < 0 ? -1 : selected;
            set
            {
                if (selected == value) return;
                selected = value;
                Callback.OnSelectedIndexChanged(Widget, EventArgs.Empty);
            }
        }
        public DockPosition TabPosition { get; set; }
        public override IEnumerable<Control> VisualControls => pages;
    }

    /// <summary>Text for labels, buttons, check boxes and text boxes; setting a new text raises TextChanged.</summary>
    public class HostTextControlHandler<TWidget, TCallback> : HostControlHandler<TWidget, TCallback>, TextControl.IHandler
        where TWidget : TextControl
    {
        string text = string.Empty;
        public virtual string Text
        {
            get => text;
            set
            {
                value = value ?? string.Empty;
                if (text == value) return;
                text = value;
                ((TextControl.ICallback)((ICallbackSource)Widget).Callback).OnTextChanged(Widget, EventArgs.Empty);
            }
        }
        public Color TextColor { get; set; }
        public bool UseMnemonic { get; set; } = true;
        public bool AlwaysShowMnemonic { get; set; }
    }

    public class ButtonHandler : HostTextControlHandler<Button, Button.ICallback>, Button.IHandler
    {
        public Image Image { get; set; }
        public ButtonImagePosition ImagePosition { get; set; }
        public bool ImageNextToText { get; set; }
        public Size MinimumSize { get; set; }
    }

    public class LabelHandler : HostTextControlHandler<Label, TextControl.ICallback>, Label.IHandler
    {
        public TextAlignment TextAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public WrapMode Wrap { get; set; }
        public TextTrimming Trimming { get; set; }
    }

    public class TextBoxHandler : HostTextControlHandler<TextBox, TextBox.ICallback>, TextBox.IHandler
    {
        public void SelectAll() => Selection = new Range<int>(0, Text.Length - 1);
        /// <summary>
        /// Always 0 whatever the point, whereas a platform returns the index of the character under
        /// it.
        /// </summary>
        public int GetCharacterIndex(PointF location) => 0;
        public bool ReadOnly { get; set; }
        public int MaxLength { get; set; }
        public string PlaceholderText { get; set; }
        public int CaretIndex { get; set; }
        public Range<int> Selection { get; set; }
        public bool ShowBorder { get; set; } = true;
        public TextAlignment TextAlignment { get; set; }
        public AutoSelectMode AutoSelectMode { get; set; }
        public bool AlwaysShowSelection { get; set; }
    }

    /// <summary>Checked state; a change raises CheckedChanged, as a platform does for a click or a set in code.</summary>
    public class CheckBoxHandler : HostTextControlHandler<CheckBox, CheckBox.ICallback>, CheckBox.IHandler
    {
        bool? isChecked = false;
        public bool? Checked
        {
            get => isChecked;
            set
            {
                if (!ThreeState && value == null) value = false;
                if (isChecked == value) return;
                isChecked = value;
                Callback.OnCheckedChanged(Widget, EventArgs.Empty);
            }
        }
        public bool ThreeState { get; set; }
    }

    public class ProgressBarHandler : HostControlHandler<ProgressBar, Control.ICallback>, ProgressBar.IHandler
    {
        public int MaxValue { get; set; } = 100;
        public int MinValue { get; set; }
        public int Value { get; set; }
        public bool Indeterminate { get; set; }
    }

    /// <summary>
    /// The items (DataStore, read live) and the selected index. A new selection, made by code or by the
    /// host, raises SelectedIndexChanged (Eto turns it into SelectedValueChanged and SelectedKeyChanged).
    /// When the items change, the selected item keeps its selection, or the selection becomes -1.
    /// </summary>
    public interface IHostListHandler
    {
        IReadOnlyList<object> Items { get; }
        string ItemText(object item);
    }

    public class HostListControlHandler<TWidget, TCallback> : HostControlHandler<TWidget, TCallback>, ListControl.IHandler, IHostListHandler
        where TWidget : ListControl
    {
        IEnumerable<object> dataStore;
        int selected = -1;
        object selectedItem;

        public IEnumerable<object> DataStore
        {
            get => dataStore;
            set
            {
                if (dataStore is INotifyCollectionChanged oldList) oldList.CollectionChanged -= OnItemsChanged;
                dataStore = value;
                if (dataStore is INotifyCollectionChanged newList) newList.CollectionChanged += OnItemsChanged;
                OnItemsChanged(null, null);
            }
        }
        public IReadOnlyList<object> Items => dataStore?.ToList() ?? new List<object>();
        public string ItemText(object item) => ItemTextBinding != null ? ItemTextBinding.GetValue(item) : (item as IListItem)?.Text ?? item?.ToString();

        void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (selected < 0) return;
            var items = Items;
            var index = -1;
            for (int i = 0; i < items.Count; i++) if (ReferenceEquals(items[i], selectedItem)) { index = i; break; }
            if (index < 0) SelectedIndex = -1;
            else selected = index;
        }

        public virtual int SelectedIndex
        {
            get => selected;
            set
            {
                var items = Items;
                if (value < -1 || value >= items.Count) value = -1;
                var item = value >= 0 ? items[value] : null;
                if (selected == value && ReferenceEquals(item, selectedItem)) return;
                selected = value;
                selectedItem = item;
                OnSelectionChanged();
                ((ListControl.ICallback)((ICallbackSource)Widget).Callback).OnSelectedIndexChanged(Widget, EventArgs.Empty);
            }
        }
        protected virtual void OnSelectionChanged() { }
        public Color TextColor { get; set; }
        public IIndirectBinding<string> ItemTextBinding { get; set; }
        public IIndirectBinding<string> ItemKeyBinding { get; set; }
    }

    /// <summary>An editable drop-down: its text follows the selected item; typed text selects the item with that text.</summary>
    public class ComboBoxHandler : HostListControlHandler<ComboBox, ComboBox.ICallback>, ComboBox.IHandler
    {
        string text = string.Empty;
        bool typing;
        public string Text
        {
            get => text;
            set
            {
                SetText(value);
                typing = true;
                try
                {
                var items = Items;
                var index = -1;
                for (int i = 0; i < items.Count; i++) if (ItemText(items[i]) == text) { index = i; break; }

                if (index != SelectedIndex) SelectedIndex = index;
                }
                finally { typing = false; }
            }
        }
        void SetText(string value)
        {
            value = value ?? string.Empty;
            if (text == value) return;
            text = value;
            Callback.OnTextChanged(Widget, EventArgs.Empty);
        }
        protected override void OnSelectionChanged()
        {
            if (SelectedIndex >= 0) SetText(ItemText(Items[SelectedIndex]));
            else if (!typing) SetText(string.Empty);
        }
        public bool ReadOnly { get; set; }
        public bool AutoComplete { get; set; }
        public bool ShowBorder { get; set; } = true;
    }
}
