/*
 * Captures the first display of the first graphics card through DirectX 11 and returns each frame
 * as a JPEG data URI. The frame is resized to the requested size without keeping its aspect ratio,
 * reduced from BGRA to BGR and encoded at quality 75. When a capture yields no frame, the previous
 * image is returned again, which is null before the first success.
 */
using OpenCvSharp;
using ScreenCapture.NET;

namespace RenviRex.Companion;

/// <summary>
/// Captures the desktop and compresses it into a JPEG data URI.
/// </summary>
internal sealed class DesktopCapture : IDisposable
{
    private readonly DX11ScreenCaptureService service;
    private readonly DX11ScreenCapture capture;
    private readonly CaptureZone<ColorBGRA> zone;
    private readonly int width;
    private readonly int height;
    private string? previousImage;

    /// <summary>
    /// Captures the whole first display of the first graphics card, resized to width x height.
    /// </summary>
    internal DesktopCapture(int width, int height)
    {
        this.width = width;
        this.height = height;
        service = new DX11ScreenCaptureService();
        Display display = service.GetDisplays(service.GetGraphicsCards().First()).First();
        capture = service.GetScreenCapture(display);
        zone = capture.RegisterCaptureZone(0, 0, display.Width, display.Height);
    }

    internal string? Capture()
    {
        if (!capture.CaptureScreen()) return previousImage;
        using (zone.Lock())
        {
            // The buffer is copied while the zone is locked, so the Mat wraps a managed array that
            // stays valid after the lock is released.
            byte[] raw = zone.RawBuffer.ToArray();
            using Mat frame = Mat.FromPixelData(
                zone.Height, zone.Width, MatType.CV_8UC4, raw);
            using var resized = new Mat();
            using var bgr = new Mat();
            Cv2.Resize(frame, resized, new OpenCvSharp.Size(width, height),
                interpolation: InterpolationFlags.Linear);
            Cv2.CvtColor(resized, bgr, ColorConversionCodes.BGRA2BGR);
            Cv2.ImEncode(".jpg", bgr, out byte[] compressed,
                new ImageEncodingParam(ImwriteFlags.JpegQuality, 75));
            previousImage = "data:image/jpeg;base64," + Convert.ToBase64String(compressed);
            return previousImage;
        }
    }

    public void Dispose() => service.Dispose();
}
