using LandeVio.Application.Analytics;

namespace LandeVio.Tests.Analytics;

public sealed class VisitorCounterTests
{
    private const int Width = 160, Height = 120;

    // A dark entrance with one 20 × 24 bright figure whose top-left corner is at (x, y).
    private static byte[] Frame(int x, int y, byte light = 30)
    {
        var frame = new byte[Width * Height];
        Array.Fill(frame, light);
        if (x < 0) return frame;
        for (var row = y; row < y + 24; row++)
            for (var col = x; col < x + 20; col++)
                frame[row * Width + col] = 220;
        return frame;
    }

    private static int Walk(VisitorCounter counter, IEnumerable<(int X, int Y)> path)
    {
        var entered = counter.Feed(Frame(-1, 0), Width, Height);
        foreach (var (x, y) in path) entered += counter.Feed(Frame(x, y), Width, Height);
        return entered;
    }

    // The window's counter is built with no direction: entries come from the top of the frame.
    [Theory]
    [InlineData(null, 1)]
    [InlineData(EntryDirection.BottomToTop, 0)]
    public void A_person_crossing_the_middle_line_is_counted_once_and_only_in_the_entry_direction(EntryDirection? direction, int expected)
    {
        var counter = new VisitorCounter(direction);

        Assert.Equal(expected, Walk(counter, Enumerable.Range(0, 12).Select(i => (70, 4 + i * 8))));
        // Standing below the line afterwards adds nothing.
        Assert.Equal(0, Walk(counter, Enumerable.Repeat((70, 90), 5)));
    }
}
