// Stand-in for the Eto platform Rhino gives its plug-ins (a renderer is not rebuilt): what the host (Rhino's part, or a test) does with it: install it, show a panel, answer dialogs and message boxes, and act on visible controls as a user would.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Eto;
using Eto.Forms;

namespace Rhino.UI.EtoHost
{
    /// <summary>What ShowModal does after the HostEto.DialogShown callback if the dialog is still open.</summary>
    public enum HostModalMode
    {
        /// <summary>Close it, as if the user closed its window (the dialog keeps the result it had).</summary>
        CloseAtOnce,
        /// <summary>Keep running the UI queue until the host closes it (click, key or Close through HostEto).</summary>
        WaitForHost,
    }

    /// <summary>A message box that was shown, and the answer it got.</summary>
    public sealed class HostMessageBox
    {
        public string Text { get; }
        public string Caption { get; }
        public MessageBoxType Type { get; }
        public MessageBoxButtons Buttons { get; }
        public MessageBoxDefaultButton DefaultButton { get; }
        public DialogResult? Answer { get; internal set; }

        public HostMessageBox(string text, string caption, MessageBoxType type, MessageBoxButtons buttons, MessageBoxDefaultButton defaultButton)
        {
            Text = text; Caption = caption; Type = type; Buttons = buttons; DefaultButton = defaultButton;
        }

        /// <summary>The answers its buttons give.</summary>
        public IReadOnlyList<DialogResult> Choices
        {
            get
            {
                switch (Buttons)
                {
                    case MessageBoxButtons.OKCancel: return new[] { DialogResult.Ok, DialogResult.Cancel };
                    case MessageBoxButtons.YesNo: return new[] { DialogResult.Yes, DialogResult.No };
                    case MessageBoxButtons.YesNoCancel: return new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
                    default: return new[] { DialogResult.Ok };
                }
            }
        }

        /// <summary>
        /// The answer when nobody answers: the named default button if the box has it; otherwise the
        /// answer of dismissing the box (Ok for OK, Cancel for OKCancel and YesNoCancel, No for YesNo).
        /// </summary>
        public DialogResult DefaultAnswer
        {
            get
            {
                // MessageBoxDefaultButton.OK and .Yes are one value: the box's positive button.
                DialogResult? named = null;
                if (DefaultButton == MessageBoxDefaultButton.OK) named = Choices[0];
                else if (DefaultButton == MessageBoxDefaultButton.No) named = DialogResult.No;
                else if (DefaultButton == MessageBoxDefaultButton.Cancel) named = DialogResult.Cancel;
                if (named.HasValue && Choices.Contains(named.Value)) return named.Value;
                if (Choices.Contains(DialogResult.Cancel)) return DialogResult.Cancel;
                if (Choices.Contains(DialogResult.No)) return DialogResult.No;
                return DialogResult.Ok;
            }
        }

        public override string ToString() =>
            $"MessageBox {Type} \"{Caption}\": \"{Text}\" [{string.Join("/", Choices.Select(ChoiceText))}]" + (Answer.HasValue ? " -> " + ChoiceText(Answer.Value) : "");

        internal static string ChoiceText(DialogResult r) => r == DialogResult.Ok ? "OK" : r.ToString();
    }

    /// <summary>
    /// The host's side of the Eto stand-in. Call <see cref="Install"/> once; UI work then runs on one
    /// UI thread (<see cref="Ui"/>). Every helper here may be called from any thread: it runs its work
    /// on the UI thread and waits for it.
    /// </summary>
    public static partial class HostEto
    {
        static readonly object installGate = new object();
        static readonly List<Dialog> openDialogs = new List<Dialog>();
        static readonly List<Control> shownPanels = new List<Control>();
        static HostMessageBox pendingMessageBox;

        public static HostEtoPlatform Platform { get; private set; }
        public static Application Application { get; private set; }
        public static HostUiThread Ui { get; private set; }

        /// <summary>What ShowModal does when the DialogShown callback leaves the dialog open (default CloseAtOnce).</summary>
        public static HostModalMode ModalMode { get; set; } = HostModalMode.CloseAtOnce;
        /// <summary>Called on the UI thread with each dialog that ShowModal shows; may click, type or close it.</summary>
        public static Action<Dialog> DialogShown { get; set; }
        /// <summary>Called on the UI thread with each message box; a non-null return answers it.</summary>
        public static Func<HostMessageBox, DialogResult?> MessageBoxShown { get; set; }
        /// <summary>Answers for the next message boxes, in order (used when MessageBoxShown gives none).</summary>
        public static ConcurrentQueue<DialogResult> MessageBoxAnswers { get; } = new ConcurrentQueue<DialogResult>();
        /// <summary>Every message box shown so far, with its answer.</summary>
        public static List<HostMessageBox> MessageBoxLog { get; } = new List<HostMessageBox>();
        /// <summary>Every dialog shown so far (type name and title), in order.</summary>
        public static List<string> DialogLog { get; } = new List<string>();
        /// <summary>Urls given to Application.Open.</summary>
        public static List<string> OpenedUrls { get; } = new List<string>();
        /// <summary>Exceptions that escaped UI work (AsyncInvoke delegates, async void handlers, events).</summary>
        public static List<Exception> Errors { get; } = new List<Exception>();
        /// <summary>The modifier keys Keyboard.Modifiers reports (e.g. Keys.Control for a Ctrl-click).</summary>
        public static Keys KeyboardModifiers { get; set; } = Keys.None;
        /// <summary>The control that had Focus() called last.</summary>
        public static Control FocusedControl { get; internal set; }

        /// <summary>
        /// Makes the platform current (Eto.Platform.Initialize), starts the UI thread and creates the
        /// Eto Application on it. Calling it again returns the installed platform.
        /// </summary>
        public static HostEtoPlatform Install()
        {
            lock (installGate)
            {
                if (Platform != null) return Platform;
                var platform = new HostEtoPlatform();
                Eto.Platform.Initialize(platform);
                var ui = new HostUiThread();
                ui.Start();
                Ui = ui;
                ui.Invoke(() =>
                {
                    Eto.Platform.Initialize(platform);
                    Application = new Application(platform);
                });
                Platform = platform;
                return platform;
            }
        }

        /// <summary>
        /// Forgets what one test or session set up: callbacks, queued answers, logs, errors, modifier
        /// keys, focus and the shown panels (they are not unloaded); ModalMode goes back to CloseAtOnce.
        /// </summary>
        public static void ResetHostState()
        {
            DialogShown = null;
            MessageBoxShown = null;
            while (MessageBoxAnswers.TryDequeue(out _)) { }
            lock (MessageBoxLog) MessageBoxLog.Clear();
            lock (DialogLog) DialogLog.Clear();
            lock (OpenedUrls) OpenedUrls.Clear();
            lock (Errors) Errors.Clear();
            lock (shownPanels) shownPanels.Clear();
            ModalMode = HostModalMode.CloseAtOnce;
            KeyboardModifiers = Keys.None;
            FocusedControl = null;
        }

        static HostUiThread UiOrThrow => Ui ?? throw new InvalidOperationException("The Eto host is not installed: call Rhino.UI.EtoHost.HostEto.Install() first.");

        /// <summary>Runs the action on the UI thread and waits for it.</summary>
        public static void Run(Action action) => UiOrThrow.Invoke(action);
        public static T Run<T>(Func<T> func) => UiOrThrow.Invoke(func);
        /// <summary>Queues the action on the UI thread (like Application.AsyncInvoke).</summary>
        public static void Post(Action action) => UiOrThrow.Enqueue(action);

        /// <summary>
        /// Waits until the UI thread is idle: nothing queued and, with <paramref name="includeAsyncOperations"/>,
        /// no async void handler still running, unless a dialog or message box waits for the host
        /// (ModalMode WaitForHost). Returns false on timeout (default 30 s).
        /// </summary>
        public static bool WaitIdle(TimeSpan? timeout = null, bool includeAsyncOperations = true) =>
            UiOrThrow.WaitIdle(timeout ?? TimeSpan.FromSeconds(30), includeAsyncOperations);

        /// <summary>Checks the condition on the UI thread until it holds; returns false on timeout.</summary>
        public static bool WaitUntil(Func<bool> condition, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            if (UiOrThrow.IsUiThread) return Ui.PumpUntil(condition, deadline);
            while (true)
            {
                if (Run(condition)) return true;
                if (DateTime.UtcNow >= deadline) return false;
                System.Threading.Thread.Sleep(20);
            }
        }

        /// <summary>Shows a panel as the host's panel container does: it is loaded (Load, Shown) and becomes a root of the screen.</summary>
        public static void Show(Control panel)
        {
            Run(() =>
            {
                if (!panel.Loaded) panel.AttachNative();
                lock (shownPanels) if (!shownPanels.Contains(panel)) shownPanels.Add(panel);
            });
        }

        /// <summary>Removes a panel from the screen (Unload).</summary>
        public static void Hide(Control panel)
        {
            Run(() =>
            {
                lock (shownPanels) shownPanels.Remove(panel);
                if (panel.Loaded) panel.DetachNative();
            });
        }

        public static IReadOnlyList<Control> ShownPanels { get { lock (shownPanels) return shownPanels.ToList(); } }
        /// <summary>The dialogs inside ShowModal now, the innermost last.</summary>
        public static IReadOnlyList<Dialog> OpenDialogs { get { lock (openDialogs) return openDialogs.ToList(); } }
        /// <summary>The message box waiting for the host to answer it (ModalMode WaitForHost), or null.</summary>
        public static HostMessageBox PendingMessageBox => pendingMessageBox;
        /// <summary>Where the user acts now: the innermost open dialog, else the last shown panel.</summary>
        public static Control CurrentRoot
        {
            get
            {
                lock (openDialogs) if (openDialogs.Count > 0) return openDialogs[openDialogs.Count - 1];
                lock (shownPanels) return shownPanels.LastOrDefault();
            }
        }

        internal static void DialogOpened(Dialog dialog)
        {
            lock (openDialogs) openDialogs.Add(dialog);
            lock (DialogLog) DialogLog.Add(dialog.GetType().Name + (string.IsNullOrEmpty(dialog.Title) ? "" : " \"" + dialog.Title + "\""));
        }

        internal static void DialogClosed(Dialog dialog)
        {
            lock (openDialogs) openDialogs.Remove(dialog);
            if (FocusedControl != null && IsInside(FocusedControl, dialog)) FocusedControl = null;
        }

        internal static DialogResult ShowMessageBox(HostMessageBox box)
        {
            lock (MessageBoxLog) MessageBoxLog.Add(box);
            var answer = MessageBoxShown?.Invoke(box);
            if (!answer.HasValue && MessageBoxAnswers.TryDequeue(out var queued)) answer = queued;
            if (!answer.HasValue && ModalMode == HostModalMode.WaitForHost)
            {
                var previous = pendingMessageBox;
                pendingMessageBox = box;
                try { Ui.WaitForHost(() => box.Answer.HasValue); }
                finally { pendingMessageBox = previous; }
                answer = box.Answer;
            }
            box.Answer = answer ?? box.DefaultAnswer;
            return box.Answer.Value;
        }

        /// <summary>Answers the message box waiting for the host (ModalMode WaitForHost).</summary>
        public static void AnswerMessageBox(DialogResult answer)
        {
            Run(() =>
            {
                var box = pendingMessageBox ?? throw new InvalidOperationException("No message box is waiting for an answer.");
                if (!box.Choices.Contains(answer))
                    throw new InvalidOperationException($"The message box \"{box.Caption}\" has no {HostMessageBox.ChoiceText(answer)} button.");
                box.Answer = answer;
            });
        }

        internal static void ReportUnhandled(Exception ex)
        {
            lock (Errors) Errors.Add(ex);
            Console.Error.WriteLine("[Eto host] unhandled exception on the UI thread: " + ex);
            try
            {
                var app = Application;
                if (app != null)
                    ((Application.ICallback)((ICallbackSource)app).Callback).OnUnhandledException(app, new Eto.UnhandledExceptionEventArgs(ex, true));
            }
            catch (Exception inner) { Console.Error.WriteLine("[Eto host] UnhandledException handler failed: " + inner.Message); }
        }

        internal static bool IsInside(Control control, Control root)
        {
            for (var c = control; c != null; c = c.Parent) if (c == root) return true;
            return false;
        }
    }
}
