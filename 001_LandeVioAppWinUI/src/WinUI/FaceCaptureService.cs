using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Media.FaceAnalysis;

namespace LandeVio.App.WinUI;

/// <summary>
/// Windows face detection on the 640 × 480 grayscale frames of the face-tracking loop.
/// </summary>
internal static class FaceCaptureService
{
    private const int FrameWidth = 640;
    private const int FrameHeight = 480;

    /// <summary>
    /// Returns the face boxes in frame pixels; a detector that cannot take Gray8 finds none.
    /// </summary>
    public static async Task<IReadOnlyList<BitmapBounds>> DetectFacesAsync(FaceDetector detector, byte[] grayFrame)
    {
        if (!FaceDetector.IsBitmapPixelFormatSupported(BitmapPixelFormat.Gray8))
        {
            return Array.Empty<BitmapBounds>();
        }

        using var bitmap = new SoftwareBitmap(BitmapPixelFormat.Gray8, FrameWidth, FrameHeight);
        bitmap.CopyFromBuffer(grayFrame.AsBuffer());
        var faces = await detector.DetectFacesAsync(bitmap);
        return faces.Select(face => face.FaceBox).ToList();
    }
}
