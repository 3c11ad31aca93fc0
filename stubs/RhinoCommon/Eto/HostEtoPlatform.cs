// Stand-in for the Eto platform Rhino gives its plug-ins (a renderer is not rebuilt): the Platform with its handlers, and the UI thread that runs Invoke/AsyncInvoke work.
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using Eto;
using Eto.Drawing;
using Eto.Forms;

namespace Rhino.UI.EtoHost
{
    /// <summary>The Eto platform of the host: one handler per control or service the plug-in uses.</summary>
    public class HostEtoPlatform : Platform
    {
        public override string ID => "RhinoHost";
        public override bool IsDesktop => true;

        public HostEtoPlatform()
        {
            Add<Application.IHandler>(() => new ApplicationHandler());
            Add<Panel.IHandler>(() => new PanelHandler());
            Add<Scrollable.IHandler>(() => new ScrollableHandler());
            Add<TableLayout.IHandler>(() => new TableLayoutHandler());
            Add<TabControl.IHandler>(() => new TabControlHandler());
            Add<TabPage.IHandler>(() => new TabPageHandler());
            Add<Dialog.IHandler>(() => new DialogHandler());
            Add<Button.IHandler>(() => new ButtonHandler());
            Add<Label.IHandler>(() => new LabelHandler());
            Add<TextBox.IHandler>(() => new TextBoxHandler());
            Add<CheckBox.IHandler>(() => new CheckBoxHandler());
            Add<ComboBox.IHandler>(() => new ComboBoxHandler());
            Add<ProgressBar.IHandler>(() => new ProgressBarHandler());
            Add<MessageBox.IHandler>(() => new MessageBoxHandler());
            Add<Clipboard.IHandler>(() => new ClipboardHandler());
            Add<Keyboard.IHandler>(() => new KeyboardHandler());
            Add<Icon.IHandler>(() => new IconHandler());
            Add<IconFrame.IHandler>(() => new IconFrameHandler());
            Add<Bitmap.IHandler>(() => new BitmapHandler());
        }
    }

    /// <summary>
    /// The UI thread: one thread that runs queued work in order, with itself as the
    /// SynchronizationContext, so code after an await in UI code comes back to it, as on a real UI thread.
    /// It counts async void methods in flight (OperationStarted/Completed) for HostEto.WaitIdle.
    /// </summary>
    public sealed class HostUiThread : SynchronizationContext
    {
        readonly object gate = new object();
        readonly Queue<Action> queue = new Queue<Action>();
        Thread thread;
        int parked, asyncOperations;

        public bool IsUiThread => Thread.CurrentThread == thread;
        public int PendingAsyncOperations => Volatile.Read(ref asyncOperations);
        /// <summary>How many dialogs or message boxes wait for the host now (HostModalMode.WaitForHost).</summary>
        public int HostWaits => Volatile.Read(ref hostWaits);
        int hostWaits;

        /// <summary>On the UI thread: runs queued work until done holds, counted as waiting for the host.</summary>
        internal void WaitForHost(Func<bool> done)
        {
            Interlocked.Increment(ref hostWaits);
            try { PumpUntil(done, null); }
            finally { Interlocked.Decrement(ref hostWaits); }
        }

        internal void Start()
        {
            thread = new Thread(() =>
            {
                SetSynchronizationContext(this);
                PumpUntil(() => false, null);
            }) { IsBackground = true, Name = "Eto UI thread (host)" };
            thread.Start();
        }

        public override void Post(SendOrPostCallback d, object state) => Enqueue(() => d(state));
        public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));
        public override SynchronizationContext CreateCopy() => this;
        public override void OperationStarted() => Interlocked.Increment(ref asyncOperations);
        public override void OperationCompleted() => Interlocked.Decrement(ref asyncOperations);

        public void Enqueue(Action action)
        {
            lock (gate) { queue.Enqueue(action); Monitor.PulseAll(gate); }
        }

        /// <summary>Runs the action on the UI thread and waits for it; its exception is rethrown here.</summary>
        public void Invoke(Action action)
        {
            if (IsUiThread) { action(); return; }
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                Enqueue(() => { try { action(); } catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); } finally { done.Set(); } });
                done.Wait();
            }
            error?.Throw();
        }

        public T Invoke<T>(Func<T> func)
        {
            T result = default(T);
            Invoke(() => { result = func(); });
            return result;
        }

        /// <summary>On the UI thread: runs queued work until <paramref name="done"/> holds (or the deadline passes). Returns whether it held.</summary>
        public bool PumpUntil(Func<bool> done, DateTime? deadline)
        {
            while (true)
            {
                if (done()) return true;
                Action next;
                lock (gate)
                {
                    while (queue.Count == 0)
                    {
                        if (done()) return true;
                        if (deadline.HasValue && DateTime.UtcNow >= deadline.Value) return false;
                        parked++;
                        Monitor.PulseAll(gate);
                        Monitor.Wait(gate, 20);
                        parked--;
                    }
                    next = queue.Dequeue();
                }
                Run(next);
                if (deadline.HasValue && DateTime.UtcNow >= deadline.Value) return done();
            }
        }

        /// <summary>On the UI thread: runs what is queued now.</summary>
        public void RunPending()
        {
            while (true)
            {
                Action next;
                lock (gate) { if (queue.Count == 0) return; next = queue.Dequeue(); }
                Run(next);
            }
        }

        void Run(Action action)
        {
            try { action(); }
            catch (Exception ex) { HostEto.ReportUnhandled(ex); }
            finally { SetSynchronizationContext(this); }
        }

        /// <summary>
        /// Waits until the UI thread has nothing queued and is waiting for work (and, if asked, no async
        /// void method started on it is still running, unless a dialog or message box waits for the
        /// host). Returns false on timeout.
        /// </summary>
        public bool WaitIdle(TimeSpan timeout, bool includeAsyncOperations)
        {
            var deadline = DateTime.UtcNow + timeout;
            if (IsUiThread)
                return PumpUntil(() => { lock (gate) return queue.Count == 0 && (!includeAsyncOperations || PendingAsyncOperations == 0 || HostWaits > 0); }, deadline);
            lock (gate)
            {
                while (!(queue.Count == 0 && parked > 0 && (!includeAsyncOperations || PendingAsyncOperations == 0 || HostWaits > 0)))
                {
                    if (DateTime.UtcNow >= deadline) return false;
                    Monitor.Wait(gate, 20);
                }
                return true;
            }
        }
    }
}
