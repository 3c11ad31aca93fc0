// Stand-in for the Eto platform Rhino gives its plug-ins (a renderer is not rebuilt): application, message box, clipboard, keyboard and icon handlers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eto;
using Eto.Drawing;
using Eto.Forms;

namespace Rhino.UI.EtoHost
{
    /// <summary>Invoke runs the delegate on the UI thread and waits; AsyncInvoke queues it there.</summary>
    public class ApplicationHandler : WidgetHandler<object, Application, Application.ICallback>, Application.IHandler
    {
        bool quit;
        public void Attach(object context) { }
        public void Run()
        {
            quit = false;
            if (HostEto.Ui.IsUiThread) HostEto.Ui.PumpUntil(() => quit, null);
        }
        public void Quit() { quit = true; HostEto.Ui.Enqueue(() => { }); }
        /// <summary>
        /// The URL is only recorded in HostEto.OpenedUrls, unlike Eto, which opens it with the
        /// system's default handler, such as a browser.
        /// </summary>
        public void Open(string url) { lock (HostEto.OpenedUrls) HostEto.OpenedUrls.Add(url); }
        public void Invoke(Action action) => HostEto.Ui.Invoke(action);
        public void AsyncInvoke(Action action) => HostEto.Ui.Enqueue(action);
        public void OnMainFormChanged() { }
        /// <summary>
        /// Does nothing in this stub, unlike Eto, which restarts the application.
        /// </summary>
        public void Restart() { }
        public void RunIteration() { if (HostEto.Ui.IsUiThread) HostEto.Ui.RunPending(); }
        public bool QuitIsSupported => false;
        public Keys CommonModifier => Keys.Control;
        public Keys AlternateModifier => Keys.Alt;
        public string BadgeLabel { get; set; }
        public bool IsActive => true;
        public Theme Theme { get; set; }
    }

    /// <summary>
    /// A message box: it is logged (HostEto.MessageBoxLog) and answered by, in this order, the host's
    /// HostEto.MessageBoxShown callback, the next queued HostEto.MessageBoxAnswers entry, the host
    /// (HostEto.ModalMode WaitForHost: the UI queue runs until HostEto.AnswerMessageBox), or else the
    /// box's default button (see HostMessageBox.DefaultAnswer).
    /// </summary>
    public class MessageBoxHandler : MessageBox.IHandler
    {
        public string Text { get; set; }
        public string Caption { get; set; }
        public MessageBoxType Type { get; set; }
        public MessageBoxButtons Buttons { get; set; }
        public MessageBoxDefaultButton DefaultButton { get; set; }

        public DialogResult ShowDialog(Control parent)
        {
            if (!HostEto.Ui.IsUiThread) return HostEto.Ui.Invoke(() => ShowDialog(parent));
            var box = new HostMessageBox(Text, Caption, Type, Buttons, DefaultButton);
            return HostEto.ShowMessageBox(box);
        }
    }

    /// <summary>The clipboard: whatever was put on it, by type name; Text is the "text" entry.</summary>
    public class ClipboardHandler : WidgetHandler<object, Clipboard, Clipboard.ICallback>, Clipboard.IHandler
    {
        static readonly Dictionary<string, object> data = new Dictionary<string, object>();
        const string TextType = "text/plain";

        void Changed() => Callback?.OnChanged(Widget, EventArgs.Empty);
        public bool TrySetObject(object value, string type) { SetObject(value, type); return true; }
        public bool TryGetObject(string type, Type objectType, out object value)
        {
            lock (data) return data.TryGetValue(type, out value);
        }
        public void SetString(string value, string type) => SetObject(value, type);
        public void SetData(byte[] value, string type) => SetObject(value, type);
        public string GetString(string type) => GetObject(type) as string;
        public bool Contains(string type) { lock (data) return data.ContainsKey(type); }
        public byte[] GetData(string type) => GetObject(type) as byte[];
        public void Clear() { lock (data) data.Clear(); Changed(); }
        public void SetObject(object value, string type) { lock (data) data[type] = value; Changed(); }
        public T GetObject<T>(string type) => GetObject(type) is T t ? t : default(T);
        public object GetObject(string type) { lock (data) return data.TryGetValue(type, out var v) ? v : null; }
        public object GetObject(string type, Type objectType) => GetObject(type);
        public string[] Types { get { lock (data) return data.Keys.ToArray(); } }
        public bool ContainsText => Contains(TextType);
        public bool ContainsHtml => Contains("text/html");
        public bool ContainsImage => Contains("image");
        public bool ContainsUris => Contains("uris");
        public string Text { get => GetString(TextType); set => SetString(value, TextType); }
        public string Html { get => GetString("text/html"); set => SetString(value, "text/html"); }
        public Image Image { get => GetObject("image") as Image; set => SetObject(value, "image"); }
        public Uri[] Uris { get => GetObject("uris") as Uri[]; set => SetObject(value, "uris"); }
    }

    /// <summary>The modifier keys held down: whatever the host set in HostEto.KeyboardModifiers.</summary>
    public class KeyboardHandler : Keyboard.IHandler
    {
        /// <summary>
        /// Always false in this stub, unlike Eto, which reports whether a lock key such as Caps
        /// Lock is on.
        /// </summary>
        public bool IsKeyLocked(Keys key) => false;
        public IEnumerable<Keys> SupportedLockKeys => Enumerable.Empty<Keys>();
        public Keys Modifiers => HostEto.KeyboardModifiers;
        public event EventHandler<EventArgs> ModifiersChanged { add { } remove { } }
    }

    /// <summary>The bytes of a loaded image and its pixel size (read from a PNG or ICO header).</summary>
    public class HostImage
    {
        public byte[] Data { get; }
        public Size PixelSize { get; }
        public HostImage(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            using (var copy = new MemoryStream()) { stream.CopyTo(copy); Data = copy.ToArray(); }
            PixelSize = ReadSize(Data);
        }
        public HostImage(byte[] data, Size pixelSize) { Data = data ?? new byte[0]; PixelSize = pixelSize; }
        static Size ReadSize(byte[] d)
        {
            if (d.Length >= 24 && d[0] == 0x89 && d[1] == (byte)'P' && d[2] == (byte)'N' && d[3] == (byte)'G')
                return new Size((d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19], (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23]);
            if (d.Length >= 8 && d[0] == 0 && d[1] == 0 && d[2] == 1 && d[3] == 0)
                return new Size(d[6] == 0 ? 256 : d[6], d[7] == 0 ? 256 : d[7]);
            return new Size(0, 0);
        }
    }

    /// <summary>An icon loaded from a stream or a file, or made of frames.</summary>
    public class IconHandler : WidgetHandler<HostImage, Icon>, Icon.IHandler
    {
        List<IconFrame> frames = new List<IconFrame>();
        public void Create(Stream stream) { Control = new HostImage(stream); frames = new List<IconFrame> { new IconFrame(1f, new MemoryStream(Control.Data)) }; }
        public void Create(string fileName) { using (var s = File.OpenRead(fileName)) Create(s); }
        public void Create(IEnumerable<IconFrame> frames)
        {
            this.frames = frames.ToList();
            Control = this.frames.Select(f => f.ControlObject as HostImage).FirstOrDefault(i => i != null);
        }
        public IEnumerable<IconFrame> Frames => frames;
        public Size Size => frames.Count > 0 ? frames[0].Size : (Control?.PixelSize ?? Size.Empty);
    }

    public class IconFrameHandler : IconFrame.IHandler
    {
        public object Create(IconFrame frame, Stream stream) => new HostImage(stream);
        public object Create(IconFrame frame, Func<Stream> load) { using (var s = load()) return new HostImage(s); }
        public object Create(IconFrame frame, Bitmap bitmap) => bitmap.ControlObject;
        public Bitmap GetBitmap(IconFrame frame)
        {
            var image = frame.ControlObject as HostImage ?? new HostImage(new byte[0], Size.Empty);
            var bitmap = new Bitmap(image.PixelSize.Width, image.PixelSize.Height, PixelFormat.Format32bppRgba);
            ((BitmapHandler)bitmap.Handler).Control = image;
            return bitmap;
        }
        public Size GetPixelSize(IconFrame frame) => (frame.ControlObject as HostImage)?.PixelSize ?? Size.Empty;
    }

    /// <summary>A bitmap: the bytes it was loaded from and its size; nothing is drawn.</summary>
    public class BitmapHandler : WidgetHandler<HostImage, Bitmap>, Bitmap.IHandler
    {
        public void Create(string fileName) { using (var s = File.OpenRead(fileName)) Create(s); }
        public void Create(Stream stream) => Control = new HostImage(stream);
        public void Create(int width, int height, PixelFormat pixelFormat) => Control = new HostImage(new byte[0], new Size(width, height));
        public void Create(int width, int height, Graphics graphics) => Control = new HostImage(new byte[0], new Size(width, height));
        /// <summary>
        /// Keeps the source image's bytes unscaled and only records the new size, unlike Eto, which
        /// resamples the image to width by height.
        /// </summary>
        public void Create(Image image, int width, int height, ImageInterpolation interpolation) =>
            Control = new HostImage((image?.ControlObject as HostImage)?.Data, new Size(width, height));
        /// <summary>
        /// Writes the stored bytes whatever format is asked for, unlike Eto, which encodes the
        /// image in that format.
        /// </summary>
        public void Save(Stream stream, ImageFormat format) => stream.Write(Control.Data, 0, Control.Data.Length);
        public void Save(string fileName, ImageFormat format) => File.WriteAllBytes(fileName, Control.Data);
        /// <summary>
        /// The rectangle is ignored and the copy shares this bitmap's HostImage, unlike Eto, which
        /// copies the pixels of the given region or of the whole bitmap.
        /// </summary>
        public Bitmap Clone(Rectangle? rectangle)
        {
            var copy = new Bitmap(Size.Width, Size.Height, PixelFormat.Format32bppRgba);
            ((BitmapHandler)copy.Handler).Control = Control;
            return copy;
        }
        /// <summary>
        /// Always transparent in this stub, unlike Eto, which returns the pixel's colour.
        /// </summary>
        public Color GetPixel(int x, int y) => Colors.Transparent;
        /// <summary>
        /// Throws in this stub, unlike Eto, which locks the bitmap and gives access to its pixel
        /// data.
        /// </summary>
        public BitmapData Lock() => throw new NotSupportedException("The Eto host stand-in keeps no pixels.");
        public void Unlock(BitmapData bitmapData) { }
        public Size Size => Control?.PixelSize ?? Size.Empty;
    }
}
