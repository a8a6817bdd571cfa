namespace LandeVio.Application.FaceRecognition;

/// <summary>
/// Shared preprocessing for everything that turns a camera frame into features.
///
/// Keeping this in the application layer (pure byte math, no image library
/// dependency) means the exact same normalisation runs at enrollment
/// time and at recognition time — if the two diverge, descriptors silently
/// stop matching.
/// </summary>
public static class GrayFace
{
    /// <summary>Every face patch and descriptor is normalised to a Size×Size gray grid.</summary>
    public const int Size = 100;

    /// <summary>
    /// Extracts the face crop and resizes it to <see cref="Size"/>×<see cref="Size"/>
    /// with bilinear interpolation, starting from a grayscale frame
    /// (1 byte per pixel, row-major). The crop is clamped to the frame and is
    /// assumed to already be padded around the detected face rectangle.
    /// </summary>
    public static byte[] ExtractFace(byte[] gray, int width, int height, int left, int top, int cropWidth, int cropHeight)
    {
        ArgumentNullException.ThrowIfNull(gray);
        // Width and height must be at least 2 so that the clamping below has a valid range.
        if (width <= 1 || height <= 1 || gray.Length < width * height)
            throw new ArgumentException("Source image is smaller than the claimed dimensions.", nameof(gray));

        // Clamp the crop to the frame, keeping at least one pixel in each direction.
        int x0 = Math.Clamp(left, 0, width - 1);
        int y0 = Math.Clamp(top, 0, height - 1);
        // The lower bound x0 + 1 keeps the crop at least one pixel wide even when cropWidth is
        // zero or negative.
        int x1 = Math.Clamp(left + cropWidth, x0 + 1, width);
        int y1 = Math.Clamp(top + cropHeight, y0 + 1, height);
        int cw = x1 - x0;
        int ch = y1 - y0;

        var result = new byte[Size * Size];
        // A scale below 1 upsamples: a 50-pixel-wide crop gives 0.5 source pixels per output
        // column.
        double scaleX = (double)cw / Size;
        double scaleY = (double)ch / Size;

        for (var row = 0; row < Size; row++)
        {
            // Pixel-centre mapping: output row r samples source row y0 + (r + 0.5) × scaleY − 0.5,
            // which aligns the centres of the two grids.
            var srcY = y0 + (row + 0.5) * scaleY - 0.5;
            var y0i = (int)Math.Floor(srcY);
            var fy = srcY - y0i;
            // Neighbour rows are clamped to the whole frame, not the crop, so edge samples may
            // read just outside the crop.
            var yA = Math.Clamp(y0i, 0, height - 1);
            var yB = Math.Clamp(y0i + 1, 0, height - 1);

            for (var col = 0; col < Size; col++)
            {
                var srcX = x0 + (col + 0.5) * scaleX - 0.5;
                var x0i = (int)Math.Floor(srcX);
                var fx = srcX - x0i;
                var xA = Math.Clamp(x0i, 0, width - 1);
                var xB = Math.Clamp(x0i + 1, 0, width - 1);

                var topRow = gray[yA * width + xA] * (1 - fx) + gray[yA * width + xB] * fx;
                var bottomRow = gray[yB * width + xA] * (1 - fx) + gray[yB * width + xB] * fx;
                var value = topRow * (1 - fy) + bottomRow * fy;

                // Rounding plus clamping keeps values in 0..255 despite floating-point drift.
                result[row * Size + col] = (byte)Math.Clamp((int)Math.Round(value), 0, 255);
            }
        }

        return result;
    }

    /// <summary>
    /// Resizes an already face-cropped gray image to <see cref="Size"/>×<see cref="Size"/>.
    /// Prefer <see cref="ExtractFace"/> when the face rectangle is known.
    /// </summary>
    public static byte[] ResizeBilinear(byte[] gray, int width, int height)
        => ExtractFace(gray, width, height, 0, 0, width, height);

    /// <summary>
    /// Separable 3×3 box blur with replicated edges. Output has the same length
    /// as the input. This is the pre-blur applied by <see cref="LbphModel.ComputeDescriptor"/>.
    /// </summary>
    public static byte[] BoxBlur3(byte[] gray, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(gray);
        if (width <= 0 || height <= 0 || gray.Length < width * height)
            throw new ArgumentException("Source image is smaller than the claimed dimensions.", nameof(gray));

        var result = new byte[width * height];

        for (var y = 0; y < height; y++)
        {
            // Edge pixels reuse the nearest in-range row or column, so border windows repeat
            // pixels but still divide by 9.
            var y0 = Math.Max(0, y - 1);
            var y1 = Math.Min(height - 1, y + 1);
            for (var x = 0; x < width; x++)
            {
                var x0 = Math.Max(0, x - 1);
                var x1 = Math.Min(width - 1, x + 1);

                var sum = 0;
                foreach (var ky in (ReadOnlySpan<int>)[y0, y, y1])
                {
                    sum += gray[ky * width + x0] + gray[ky * width + x] + gray[ky * width + x1];
                }

                // Integer division truncates: a sum of 9 × 255 gives 255, and a sum of 17 gives 1.
                result[y * width + x] = (byte)(sum / 9);
            }
        }

        return result;
    }

    /// <summary>
    /// Spreads the gray levels in place so that their cumulative histogram becomes linear: the
    /// darkest present level maps to 0 and the brightest to 255. An image of one level is left as it
    /// is.
    /// </summary>
    public static void EqualizeHistogram(byte[] gray)
    {
        ArgumentNullException.ThrowIfNull(gray);
        var histogram = new int[256];
        foreach (var value in gray) histogram[value]++;

        var cdf = new int[256];
        var running = 0;
        for (var level = 0; level < 256; level++)
        {
            running += histogram[level];
            cdf[level] = running;
        }

        var cdfMin = cdf.First(c => c > 0);
        var range = gray.Length - cdfMin;
        if (range <= 0) return;
        for (var i = 0; i < gray.Length; i++)
        {
            gray[i] = (byte)Math.Round((cdf[gray[i]] - cdfMin) * 255.0 / range);
        }
    }
}
