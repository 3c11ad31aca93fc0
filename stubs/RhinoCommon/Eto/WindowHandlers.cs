// Stand-in for the Eto platform Rhino gives its plug-ins (a renderer is not rebuilt): the window and dialog handlers; ShowModal hands the dialog to the host instead of blocking on a screen.
using System;
using System.ComponentModel;
using Eto.Drawing;
using Eto.Forms;

namespace Rhino.UI.EtoHost
{
    public class HostWindowHandler<TWidget, TCallback> : HostPanelHandler<TWidget, TCallback>, Window.IHandler
        where TWidget : Window
    {
        /// <summary>True once Close went through (and no Closing handler cancelled it).</summary>
        public bool IsClosed { get; internal set; }

        Window.ICallback WindowCallback => (Window.ICallback)((Eto.ICallbackSource)Widget).Callback;

        public void Close()
        {
            if (IsClosed) return;
            var closing = new CancelEventArgs();
            WindowCallback.OnClosing(Widget, closing);
            if (closing.Cancel) return;
            IsClosed = true;
            WindowCallback.OnClosed(Widget, EventArgs.Empty);
        }
        public void BringToFront() { }
        public void SendToBack() { }
        public void SetOwner(Window owner) => Owner = owner;
        public Window Owner { get; private set; }
        public ToolBar ToolBar { get; set; }
        public new Point Location { get; set; }
        public Rectangle Bounds { get => new Rectangle(Location, Size); set { Location = value.Location; Size = value.Size; } }
        public double Opacity { get; set; } = 1;
        public string Title { get; set; }
        public Screen Screen => null;
        public MenuBar Menu { get; set; }
        public Icon Icon { get; set; }
        public bool Resizable { get; set; }
        public bool Maximizable { get; set; }
        public bool Minimizable { get; set; }
        public bool Closeable { get; set; } = true;
        public bool ShowInTaskbar { get; set; }
        public bool Topmost { get; set; }
        public WindowState WindowState { get; set; }
        public Rectangle RestoreBounds => Bounds;
        public WindowStyle WindowStyle { get; set; }
        public float LogicalPixelSize => 1;
        public bool MovableByWindowBackground { get; set; }
        public bool AutoSize { get; set; }
    }

    /// <summary>
    /// A modal dialog. ShowModal runs on the UI thread: it lists the dialog as open, calls the host's
    /// HostEto.DialogShown callback with it (which may click, type, close), and then either closes it
    /// (HostEto.ModalMode CloseAtOnce, the default: as if the user closed its window) or keeps
    /// running the UI queue until the host closes it (WaitForHost). It returns once the dialog is closed.
    /// </summary>
    public class DialogHandler : HostWindowHandler<Dialog, Window.ICallback>, Dialog.IHandler
    {
        public void ShowModal()
        {
            if (!HostEto.Ui.IsUiThread) { HostEto.Ui.Invoke(ShowModal); return; }
            IsClosed = false;
            HostEto.DialogOpened(Widget);
            try
            {
                HostEto.DialogShown?.Invoke(Widget);
                if (!IsClosed)
                {
                    if (HostEto.ModalMode == HostModalMode.WaitForHost)
                        HostEto.Ui.WaitForHost(() => IsClosed);
                    else
                        Widget.Close();
                }
            }
            finally
            {
                HostEto.DialogClosed(Widget);
            }
        }
        public System.Threading.Tasks.Task ShowModalAsync()
        {
            ShowModal();
            return System.Threading.Tasks.Task.CompletedTask;
        }
        public void InsertDialogButton(bool positive, int index, Button item) { }
        public void RemoveDialogButton(bool positive, int index, Button item) { }
        public DialogDisplayMode DisplayMode { get; set; }
        public Button DefaultButton { get; set; }
        public Button AbortButton { get; set; }
    }
}
