namespace LandeVio.Application.FaceRecognition;

/// <summary>
/// All tuning knobs for descriptor matching in one place so the recognition
/// pipeline can be calibrated without code changes to the matcher itself.
/// </summary>
/// <param name="MaxDistance">
/// Upper bound on the chi-square distance for an accepted match.
/// </param>
/// <param name="SecondBestMargin">
/// Reject when the best match is not at least this fraction better than the
/// second-best match <i>belonging to a different person</i>. Guards against
/// ambiguous accepts when two enrolled people both look close.
/// </param>
public sealed record FaceMatcherOptions(
    float MaxDistance = 0.55f,
    float SecondBestMargin = 0.10f)
{
    public static readonly FaceMatcherOptions Default = new();
}

/// <summary>Result of identifying a face descriptor against enrolled people.</summary>
public readonly record struct FaceMatch(Guid UserId, float Distance);

/// <summary>
/// Nearest-person matching of a LBPH descriptor against enrolled
/// <see cref="PersonTemplates"/>, using the chi-square distance
/// Σ (aᵢ − bᵢ)² / (aᵢ + bᵢ + ε). Identical descriptors give 0; different faces
/// give larger positive values. See <see cref="LbphModel.ComputeDescriptor"/>
/// for how the descriptors are built.
/// </summary>
public sealed class FaceMatcher
{
    private readonly FaceMatcherOptions options;

    public FaceMatcher(FaceMatcherOptions? options = null)
    {
        // A null options argument falls back to the shared default thresholds.
        this.options = options ?? FaceMatcherOptions.Default;
    }

    /// <summary>
    /// The enrolled person whose enrolled samples are closest to
    /// <paramref name="descriptor"/>, or <c>null</c> when no enrolled person is
    /// close enough or the decision margin is too small to be confident.
    /// </summary>
    public FaceMatch? Identify(float[] descriptor, IReadOnlyList<PersonTemplates> enrolled)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        if (enrolled is null || enrolled.Count == 0)
            return null;

        // Guid.Empty stays as the leader only if every person has no samples, which the check
        // below treats as no match.
        var bestUser = Guid.Empty;
        var best = float.MaxValue;
        var bestOtherPerson = float.MaxValue;

        foreach (var person in enrolled)
        {
            // LBPH keeps the *minimum* distance over a person's enrolled samples.
            var personBest = float.MaxValue;
            // A person with no descriptors keeps float.MaxValue and can never lead.
            foreach (var sample in person.Descriptors)
            {
                var distance = ChiSquareDistance(descriptor, sample);
                if (distance < personBest)
                    personBest = distance;
            }

            // The runner-up is tracked across persons only, so a second sample of the same person
            // never counts as a competitor.
            if (personBest < best)
            {
                // New overall leader demotes the previous leader to runner-up.
                bestOtherPerson = best;
                best = personBest;
                bestUser = person.UserId;
            }
            else if (personBest < bestOtherPerson)
            {
                bestOtherPerson = personBest;
            }
        }

        // The bound is exclusive: a distance equal to MaxDistance is rejected.
        if (bestUser == Guid.Empty || best >= options.MaxDistance)
            return null;

        // With margin 0.10 and runner-up 0.40, the best must be at most 0.36 to be accepted. A
        // single enrolled person skips this test.
        if (bestOtherPerson < float.MaxValue
            && best > (1 - options.SecondBestMargin) * bestOtherPerson)
            return null;

        return new FaceMatch(bestUser, best);
    }

    /// <summary>
    /// LBPH-style chi-square histogram distance. Both inputs must come from
    /// <see cref="LbphModel.ComputeDescriptor"/> (identical grid, bin count and
    /// order); lengths are taken from <paramref name="a"/> and must match
    /// <paramref name="b"/>.
    /// </summary>
    public static float ChiSquareDistance(float[] a, float[] b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        if (a.Length != b.Length)
            throw new ArgumentException("Descriptors must have equal length.", nameof(b));

        double sum = 0;
        for (var i = 0; i < a.Length; i++)
        {
            double diff = a[i] - b[i];
            // Skipping equal bins also avoids 0/0 noise where both bins are zero.
            if (diff == 0)
                continue;
            // The epsilon keeps the denominator positive for non-negative histograms.
            sum += diff * diff / (a[i] + b[i] + 1e-10);
        }

        return (float)sum;
    }
}
