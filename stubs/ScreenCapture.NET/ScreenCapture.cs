// Stand-in for the ScreenCapture.NET library (DirectX desktop duplication), which no package
// registry serves: only the members DesktopCapture calls. It captures the X screen with
// Graphics.CopyFromScreen into BGRA bytes; a frame identical to the last one counts as no new frame.
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ScreenCapture.NET;

public readonly struct ColorBGRA
{
    public readonly byte B, G, R, A;
}

public sealed record GraphicsCard(int Index, string Name);

public sealed record Display(int Index, string DeviceName, int Width, int Height, GraphicsCard GraphicsCard);

public sealed class DX11ScreenCaptureService : IDisposable
{
    /// <summary>
    /// OpenCvSharp's native library carries its own libjpeg under the same symbol names as the
    /// system libjpeg that libgdiplus uses; mixed up, either JPEG coder crashes. So the system one
    /// is bound to itself first (RTLD_NOW | RTLD_GLOBAL), then OpenCvSharp's is loaded before Mono
    /// loads it, keeping its own symbols for itself (RTLD_NOW | RTLD_DEEPBIND).
    /// </summary>
    static DX11ScreenCaptureService()
    {
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libOpenCvSharpExtern.so");
        dlopen("libjpeg.so.62", 0x2 | 0x100);
        if (File.Exists(path)) dlopen(path, 0x2 | 0x8);
    }

    [DllImport("libdl.so.2")] private static extern IntPtr dlopen(string path, int flags);

    public IEnumerable<GraphicsCard> GetGraphicsCards() => [new GraphicsCard(0, "X display")];

    public IEnumerable<Display> GetDisplays(GraphicsCard graphicsCard) =>
        Screen.AllScreens.Select((screen, index) =>
            new Display(index, screen.DeviceName, screen.Bounds.Width, screen.Bounds.Height, graphicsCard));

    public DX11ScreenCapture GetScreenCapture(Display display) => new(display);

    public void Dispose() { }
}

public sealed class DX11ScreenCapture
{
    private readonly Display display;
    private readonly List<CaptureZone<ColorBGRA>> zones = [];
    private byte[]? last;

    internal DX11ScreenCapture(Display display) => this.display = display;

    public CaptureZone<ColorBGRA> RegisterCaptureZone(int x, int y, int width, int height)
    {
        var zone = new CaptureZone<ColorBGRA>(x, y, width, height);
        zones.Add(zone);
        return zone;
    }

    public bool CaptureScreen()
    {
        var bounds = Screen.AllScreens[display.Index].Bounds;
        using var bitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap))
            graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
        var data = bitmap.LockBits(new Rectangle(Point.Empty, bounds.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var pixels = new byte[bounds.Width * bounds.Height * 4];
        try
        {
            for (int row = 0; row < bounds.Height; row++)
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + row * data.Stride, pixels, row * bounds.Width * 4, bounds.Width * 4);
        }
        finally { bitmap.UnlockBits(data); }
        if (last is not null && pixels.AsSpan().SequenceEqual(last)) return false;
        last = pixels;
        foreach (var zone in zones) zone.CopyFrom(pixels, bounds.Width);
        return true;
    }
}

public sealed class CaptureZone<TColor> where TColor : struct
{
    private readonly object gate = new();
    private readonly int x, y;
    private readonly byte[] buffer;

    internal CaptureZone(int x, int y, int width, int height)
    {
        (this.x, this.y, Width, Height) = (x, y, width, height);
        buffer = new byte[width * height * 4];
    }

    public int Width { get; }
    public int Height { get; }
    public ReadOnlySpan<byte> RawBuffer => buffer;

    public IDisposable Lock()
    {
        Monitor.Enter(gate);
        return new Release(gate);
    }

    internal void CopyFrom(byte[] screen, int screenWidth)
    {
        lock (gate)
            for (int row = 0; row < Height; row++)
                Buffer.BlockCopy(screen, ((y + row) * screenWidth + x) * 4, buffer, row * Width * 4, Width * 4);
    }

    private sealed class Release(object gate) : IDisposable
    {
        public void Dispose() => Monitor.Exit(gate);
    }
}
