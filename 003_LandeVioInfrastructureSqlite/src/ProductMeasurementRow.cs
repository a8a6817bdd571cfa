using System.Globalization;
using LandeVio.Domain;

namespace LandeVio.Infrastructure.Sqlite;

/// <summary>
/// One measurement value of a product as the measurement editor saves it. The default row has no
/// Id; every further value has its own.
/// </summary>
public sealed record ProductMeasurementRow
{
    public Guid? Id { get; init; }

    public Guid ProductId { get; init; }

    public UnitKind MeasurementType { get; init; }

    public decimal Value { get; init; }

    public bool IsDefault { get; init; }

    /// <summary>The value written invariantly without trailing zeros, for example 1.50 as "1.5".</summary>
    public string ToText() => Value.ToString("0.########", CultureInfo.InvariantCulture);
}
