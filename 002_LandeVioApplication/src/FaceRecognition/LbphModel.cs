namespace LandeVio.Application.FaceRecognition;

/// <summary>
/// The texture descriptor used for face matching: a uniform local binary
/// pattern histogram (LBPH) computed with plain byte arithmetic, so a face
/// crop can be fingerprinted without any native image library.
///
/// <para>
/// The face patch is 3×3 box-blurred first so that small gray-level noise
/// between cameras does not flip neighbour comparisons. The patch is then
/// split into a 10×10 grid of cells, each with a 59-bin histogram
/// (58 uniform patterns + 1 bin for all non-uniform ones), giving
/// 10 × 10 × 59 = 5900 floats.
/// </para>
/// </summary>
public static class LbphModel
{
    /// <summary>Number of LBP grid cells along each edge of the face patch.</summary>
    public const int GridSize = 10;

    /// <summary>Pixels per LBP grid cell edge on a <see cref="GrayFace.Size"/> patch.</summary>
    public const int CellSize = GrayFace.Size / GridSize;

    /// <summary>Number of uniform LBP patterns (+ 1 bin for non-uniform).</summary>
    public const int BinCount = 59;

    /// <summary>Total <see cref="ComputeDescriptor"/> length: 10 × 10 cells × <see cref="BinCount"/> bins.</summary>
    public const int DescriptorLength = GridSize * GridSize * BinCount;

    /// <summary>
    /// 8-neighbour LBP code at grid <c>(x, y)</c>: a bit is set when the
    /// neighbour is ≥ the centre, with the top-left neighbour as the most
    /// significant bit and the rest following clockwise. The image border is
    /// replicated.
    /// </summary>
    public static int LbpCode(byte[] gray, int width, int height, int x, int y)
    {
        // Width, height, x and y are not validated here; x and y must lie inside the image.
        ArgumentNullException.ThrowIfNull(gray);

        int Sample(int px, int py)
        {
            var sampleX = Math.Clamp(px, 0, width - 1);
            var sampleY = Math.Clamp(py, 0, height - 1);
            return gray[sampleY * width + sampleX];
        }

        var center = gray[y * width + x];
        // The bit order is part of the descriptor format, so changing it invalidates every stored
        // template.
        return (Sample(x - 1, y - 1) >= center ? 0b1000_0000 : 0)
             | (Sample(x, y - 1) >= center ? 0b0100_0000 : 0)
             | (Sample(x + 1, y - 1) >= center ? 0b0010_0000 : 0)
             | (Sample(x + 1, y) >= center ? 0b0001_0000 : 0)
             | (Sample(x + 1, y + 1) >= center ? 0b0000_1000 : 0)
             | (Sample(x, y + 1) >= center ? 0b0000_0100 : 0)
             | (Sample(x - 1, y + 1) >= center ? 0b0000_0010 : 0)
             | (Sample(x - 1, y) >= center ? 0b0000_0001 : 0);
    }

    /// <summary>Whether an 8-bit LBP code is one of the 58 uniform patterns (at most two circular bit transitions).</summary>
    public static bool IsUniform(int code)
    {
        var transitions = 0;
        for (var k = 0; k < 8; k++)
        {
            var cur = (code >> k) & 1;
            // (k + 7) & 7 is k − 1 wrapped circularly, so bit 0 is compared with bit 7.
            var prev = (code >> ((k + 7) & 7)) & 1;
            if (cur != prev)
                transitions++;
        }

        return transitions <= 2;
    }

    private static byte[] BuildBinLookup()
    {
        // Uniform codes get bins 0..57 in ascending code order and every non-uniform code shares
        // bin 58.
        var table = new byte[256];
        byte next = 0;
        for (var code = 0; code < 256; code++)
            table[code] = IsUniform(code) ? next++ : (byte)58;

        // This guards the table against changes to IsUniform that would break the 59-bin layout.
        if (next != 58)
            throw new InvalidOperationException($"Uniform LBP pattern count is {next}, expected 58.");
        return table;
    }

    /// <summary>
    /// The table is built once when the type is initialised; a failure surfaces as a type
    /// initialisation exception.
    /// </summary>
    private static readonly byte[] BinLookup = BuildBinLookup();

    /// <summary>Maps a raw 8-bit LBP code to its descriptor bin (0..58; 58 = non-uniform).</summary>
    public static int BinOf(int code) => BinLookup[code & 0xFF];

    /// <summary>
    /// 3×3 box-blurs the patch, then builds the
    /// <see cref="DescriptorLength"/>-length (5900) LBPH descriptor over a
    /// 10×10 cell grid. Indexing is
    /// <c>gridCell * BinCount + bin</c> where
    /// <c>gridCell = (y / CellSize) * GridSize + (x / CellSize)</c>,
    /// <c>x/y</c> being the patch pixel (row-major).
    /// </summary>
    public static float[] ComputeDescriptor(byte[] gray100x100)
    {
        ArgumentNullException.ThrowIfNull(gray100x100);
        // Longer arrays are accepted, and only the first Size×Size bytes are used.
        if (gray100x100.Length < GrayFace.Size * GrayFace.Size)
            throw new ArgumentException($"Face patch must be {GrayFace.Size}x{GrayFace.Size} gray bytes.", nameof(gray100x100));

        // The same blur must run at enrollment and at recognition, or distances grow between
        // identical faces.
        var blurred = GrayFace.BoxBlur3(gray100x100, GrayFace.Size, GrayFace.Size);

        const int width = GrayFace.Size;
        const int height = GrayFace.Size;
        var descriptor = new float[DescriptorLength];

        for (var y = 0; y < height; y++)
        {
            var gridRow = y / CellSize;
            for (var x = 0; x < width; x++)
            {
                var gridCell = gridRow * GridSize + x / CellSize;
                var bin = BinLookup[LbpCode(blurred, width, height, x, y)];
                descriptor[gridCell * BinCount + bin]++;
            }
        }

        // Normalise by the pixel count so the descriptor reflects the face's
        // local texture proportions rather than absolute counts.
        const float pixelCount = (float)(width * height);
        // Each cell sums to 100/10000 = 0.01, so the whole descriptor sums to 1.
        for (var i = 0; i < descriptor.Length; i++)
            descriptor[i] /= pixelCount;

        return descriptor;
    }
}
