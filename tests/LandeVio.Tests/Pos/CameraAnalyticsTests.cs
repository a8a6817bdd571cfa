using LandeVio.Application.Analytics;
using LandeVio.Application.FaceRecognition;

namespace LandeVio.Tests.Pos;

public sealed class CameraAnalyticsTests
{
    private const int Width = 160;
    private const int Height = 120;

    // A dark frame with a bright 40×30 person whose top edge is at row top.
    private static byte[] Frame(int? top)
    {
        var frame = new byte[Width * Height];
        if (top is { } y0)
            for (var y = y0; y < y0 + 30; y++)
                for (var x = 60; x < 100; x++)
                    frame[y * Width + x] = 220;
        return frame;
    }

    private static int Walk(VisitorCounter counter, params int?[] tops) => tops.Sum(top => counter.Feed(Frame(top), Width, Height));

    [Theory]
    [InlineData(null, 1, 0)]
    [InlineData(EntryDirection.TopToBottom, 1, 0)]
    [InlineData(EntryDirection.BottomToTop, 0, 1)]
    public void A_person_crossing_the_middle_is_counted_in_the_entry_direction_only(EntryDirection? direction, int downwards, int upwards)
    {
        Assert.Equal(downwards, Walk(new VisitorCounter(direction), null, 0, 20, 40, 60, 80, null));
        Assert.Equal(upwards, Walk(new VisitorCounter(direction), null, 80, 60, 40, 20, 0, null));
    }

    [Fact]
    public void Reset_forgets_the_background_so_the_next_frame_counts_nobody()
    {
        var counter = new VisitorCounter(null);
        Walk(counter, null, 0, 20);
        counter.Reset();

        Assert.Equal(0, Walk(counter, 40, 60, 80));
    }

    [Fact]
    public void Equalizing_spreads_the_present_gray_levels_over_the_whole_range()
    {
        var gray = new byte[] { 100, 100, 110, 110, 120, 120, 130, 130 };

        GrayFace.EqualizeHistogram(gray);

        Assert.Equal(new byte[] { 0, 0, 85, 85, 170, 170, 255, 255 }, gray);
    }
}
