using LandeVio.Application.FaceRecognition;

namespace LandeVio.Tests.FaceRecognition;

public sealed class FaceRecognitionTests
{
    private const int Width = 160, Height = 140;

    private static byte[] Frame(Func<int, int, int> pixel)
    {
        var frame = new byte[Width * Height];
        for (var y = 0; y < Height; y++)
            for (var x = 0; x < Width; x++)
                frame[y * Width + x] = (byte)pixel(x, y);
        return frame;
    }

    private static float[] Descriptor(byte[] frame) => LbphModel.ComputeDescriptor(GrayFace.ExtractFace(frame, Width, Height, 30, 20, 100, 100));

    private static readonly byte[] Stripes = Frame((x, y) => y / 4 % 2 == 0 ? 40 : 200);
    private static readonly byte[] Checks = Frame((x, y) => (x / 5 + y / 5) % 2 == 0 ? 30 : 220);
    private static readonly byte[] Ramp = Frame((x, y) => x + y / 2);

    [Fact]
    public void FaceMatcher_identifies_an_enrolled_person_under_other_light_and_refuses_strangers()
    {
        Guid ali = Guid.NewGuid(), vali = Guid.NewGuid();
        var enrolled = new[] { new PersonTemplates(ali, [Descriptor(Stripes), Descriptor(Ramp)]), new PersonTemplates(vali, [Descriptor(Checks)]) };
        var dimmer = Frame((x, y) => Stripes[y * Width + x] * 9 / 10 + 10);

        var match = new FaceMatcher().Identify(Descriptor(dimmer), enrolled);

        Assert.Equal(ali, match?.UserId);
        Assert.InRange(match!.Value.Distance, 0f, 0.05f);
        Assert.Null(new FaceMatcher().Identify(Descriptor(Frame((x, y) => x % 3 * 90)), enrolled));
    }

    [Fact]
    public void FaceMatcher_refuses_a_match_that_is_not_clearly_better_than_another_person()
    {
        var noisy = Descriptor(Frame((x, y) => Stripes[y * Width + x] + (x % 7 == 0 && y % 5 == 0 ? 30 : 0)));
        var twins = new[] { new PersonTemplates(Guid.NewGuid(), [Descriptor(Stripes)]), new PersonTemplates(Guid.NewGuid(), [Descriptor(Stripes)]) };

        Assert.Null(new FaceMatcher().Identify(noisy, twins));
        Assert.NotNull(new FaceMatcher().Identify(noisy, twins[..1]));
        Assert.Null(new FaceMatcher().Identify(noisy, []));
    }

    [Fact]
    public void ChiSquareDistance_is_zero_for_equal_descriptors_and_needs_equal_lengths()
    {
        var stripes = Descriptor(Stripes);

        Assert.Equal(0f, FaceMatcher.ChiSquareDistance(stripes, (float[])stripes.Clone()));
        Assert.InRange(FaceMatcher.ChiSquareDistance(stripes, Descriptor(Checks)), 1f, 2f);
        Assert.Throws<ArgumentException>(() => FaceMatcher.ChiSquareDistance(stripes, new float[3]));
    }

    [Fact]
    public void LbphModel_builds_a_normalised_uniform_pattern_histogram_per_cell()
    {
        var descriptor = Descriptor(Checks);

        Assert.Equal(LbphModel.DescriptorLength, descriptor.Length);
        Assert.All(descriptor.Chunk(LbphModel.BinCount), cell => Assert.Equal(0.01f, cell.Sum(), 4));
        Assert.Equal(58, Enumerable.Range(0, 256).Count(LbphModel.IsUniform));
        Assert.Equal((58, 0), (LbphModel.BinOf(0b1010_1010), LbphModel.BinOf(0)));
        Assert.Equal(0b1111_1111, LbphModel.LbpCode(new byte[9], 3, 3, 0, 0));
        Assert.Throws<ArgumentException>(() => LbphModel.ComputeDescriptor(new byte[99]));
    }

    [Fact]
    public void GrayFace_crops_within_the_frame_and_blurs_with_replicated_edges()
    {
        var flat = Frame((_, _) => 90);

        Assert.All(GrayFace.ExtractFace(flat, Width, Height, -50, 130, 0, 500), p => Assert.Equal(90, p));
        Assert.All(GrayFace.BoxBlur3(flat, Width, Height), p => Assert.Equal(90, p));
        Assert.Throws<ArgumentException>(() => GrayFace.ExtractFace(new byte[3], 2, 2, 0, 0, 1, 1));
    }

    [Fact]
    public void PersonTemplates_round_trip_through_their_blob_and_refuse_damaged_ones()
    {
        var person = new PersonTemplates(Guid.NewGuid(), [[1f, 2f], [3f, 4.5f]]);
        var blob = person.ToBytes();

        var back = PersonTemplates.FromBytes(person.UserId, blob);

        Assert.Equal(person.Descriptors, back.Descriptors);
        Assert.Throws<InvalidDataException>(() => PersonTemplates.FromBytes(person.UserId, blob[..^1]));
        Assert.Throws<InvalidDataException>(() => PersonTemplates.FromBytes(person.UserId, [2, .. blob[1..]]));
        Assert.Throws<InvalidDataException>(() => PersonTemplates.FromBytes(person.UserId, [1, 255, 255, 255, 127, 1, 0, 0, 0]));
        Assert.Throws<InvalidOperationException>(() => new PersonTemplates(person.UserId, [[1f], [1f, 2f]]).ToBytes());
    }
}
