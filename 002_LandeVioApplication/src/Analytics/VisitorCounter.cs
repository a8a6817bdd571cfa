namespace LandeVio.Application.Analytics;

/// <summary>
/// Counts people entering through a camera's view from a stream of gray frames (one byte a pixel,
/// row-major). Pixels that differ from a slowly learnt background are motion; a visitor is counted
/// when the centre of the motion crosses the middle of the frame in the entry direction. One
/// person at a time is tracked, so the count is an estimate.
/// </summary>
public sealed class VisitorCounter
{
    // Gray-level difference from the background that counts as motion.
    private const int MotionThreshold = 30;
    // Share of the frame that must move before the motion is taken as a person.
    private const double MinMotionShare = 0.02;

    private readonly EntryDirection _direction;
    private byte[]? _background;
    private double? _lastPosition;

    /// <summary>No direction counts entries from the top of the frame.</summary>
    public VisitorCounter(EntryDirection? direction)
    {
        _direction = direction ?? EntryDirection.TopToBottom;
    }

    /// <summary>Visitors counted with this frame: 1 when the motion crossed the middle line, else 0.</summary>
    public int Feed(byte[] gray, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(gray);
        var size = width * height;
        if (width <= 0 || height <= 0 || gray.Length < size)
            throw new ArgumentException("Source image is smaller than the claimed dimensions.", nameof(gray));

        // The first frame, or one of another size, only sets the background.
        if (_background is null || _background.Length != size)
        {
            _background = gray[..size];
            _lastPosition = null;
            return 0;
        }

        var vertical = _direction is EntryDirection.TopToBottom or EntryDirection.BottomToTop;
        long axisSum = 0;
        var moving = 0;
        for (var i = 0; i < size; i++)
        {
            var difference = gray[i] - _background[i];
            if (Math.Abs(difference) > MotionThreshold)
            {
                moving++;
                axisSum += vertical ? i / width : i % width;
            }

            // The background follows the scene by a sixteenth of the difference a frame.
            _background[i] = (byte)(_background[i] + difference / 16);
        }

        if (moving < MinMotionShare * size)
        {
            _lastPosition = null;
            return 0;
        }

        var position = (double)axisSum / moving / Math.Max(1, (vertical ? height : width) - 1);
        if (_direction is EntryDirection.BottomToTop or EntryDirection.RightToLeft) position = 1 - position;
        var crossed = _lastPosition < 0.5 && position >= 0.5;
        _lastPosition = position;
        return crossed ? 1 : 0;
    }

    /// <summary>Forgets the background and the tracked motion, e.g. after switching cameras.</summary>
    public void Reset()
    {
        _background = null;
        _lastPosition = null;
    }
}
