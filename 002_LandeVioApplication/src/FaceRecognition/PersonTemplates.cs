namespace LandeVio.Application.FaceRecognition;

/// <summary>
/// A person's enrolled face: the LBPH descriptor
/// (<see cref="LbphModel.ComputeDescriptor"/>) of each photo
/// captured at enrollment, in capture order.
///
/// <para>
/// Storing every sample rather than one averaged descriptor is deliberate:
/// keeping the individual samples lets recognition take the <i>closest</i>
/// stored sample per person, which is what LBPH multi-sample enrollment does.
/// </para>
/// </summary>
public sealed class PersonTemplates
{
    public PersonTemplates(Guid userId, IReadOnlyList<float[]> descriptors)
    {
        UserId = userId;
        // The list is stored as given, so later changes to the caller's list are seen here.
        Descriptors = descriptors ?? throw new ArgumentNullException(nameof(descriptors));
    }

    public Guid UserId { get; }

    /// <summary>One descriptor per enrollment photo.</summary>
    public IReadOnlyList<float[]> Descriptors { get; }

    private const byte FormatVersion = 1;

    /// <summary>
    /// Packs the templates into a versioned binary blob for persistence:
    /// a version byte, then little-endian int32 count, int32 length, and the
    /// raw float bits of every descriptor. All descriptors must have the same length.
    /// </summary>
    public byte[] ToBytes()
    {
        // The length is taken from the first descriptor, and any later mismatch aborts
        // serialisation.
        var length = Descriptors.Count == 0 ? 0 : Descriptors[0].Length;
        // Capacity is the exact blob size: 1 + 4 + 4 + count × length × 4 bytes.
        using var stream = new MemoryStream(1 + 4 + 4 + Descriptors.Count * length * 4);
        using var writer = new BinaryWriter(stream);

        writer.Write(FormatVersion);
        writer.Write(Descriptors.Count);
        writer.Write(length);
        foreach (var descriptor in Descriptors)
        {
            if (descriptor.Length != length)
                throw new InvalidOperationException("All descriptors of a person must have the same length.");
            foreach (var value in descriptor)
                writer.Write(value);
        }

        writer.Flush();
        return stream.ToArray();
    }

    public static PersonTemplates FromBytes(Guid userId, byte[] blob)
    {
        ArgumentNullException.ThrowIfNull(blob);

        try
        {
            using var stream = new MemoryStream(blob, writable: false);
            using var reader = new BinaryReader(stream);

            var version = reader.ReadByte();
            if (version != FormatVersion)
                throw new InvalidDataException($"Unknown face template format version {version}.");

            var count = reader.ReadInt32();
            var descriptorLength = reader.ReadInt32();
            // Negative values, or a payload claiming more bytes than the blob holds, are rejected
            // before any allocation sized by the header.
            if (count < 0 || descriptorLength < 0 || (long)count * descriptorLength * 4 > blob.Length)
                throw new InvalidDataException("Face template blob header is inconsistent with its size.");

            var descriptors = new List<float[]>(count);
            for (var i = 0; i < count; i++)
            {
                var descriptor = new float[descriptorLength];
                for (var j = 0; j < descriptorLength; j++)
                    descriptor[j] = reader.ReadSingle();
                descriptors.Add(descriptor);
            }

            return new PersonTemplates(userId, descriptors);
        }
        catch (EndOfStreamException ex)
        {
            throw new InvalidDataException("Face template blob is truncated.", ex);
        }
    }
}
