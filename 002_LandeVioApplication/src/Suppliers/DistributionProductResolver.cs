/*
 * Matches an incoming order line to an existing store product. It checks three keys in priority
 * order: barcode, then global catalog id, then name. Each pass scans the candidates in list order
 * and returns the first hit. Missing keys skip their pass, and null comes back when nothing
 * matches.
 */
namespace LandeVio.Application.Suppliers;

/// <summary>Snapshot of a store product considered when matching a distribution order line.</summary>
public sealed record DestinationProductCandidate(Guid Id, string? Barcode, Guid? GlobalCatalogId, string Name);

/// <summary>Finds an existing destination-store product for a distribution order line (barcode → catalog → name).</summary>
public static class DistributionProductResolver
{
    public static Guid? ResolveExisting(
        string? barcode,
        Guid? globalCatalogId,
        string productName,
        IReadOnlyList<DestinationProductCandidate>? candidates)
    {
        // With no candidates there is nothing to match, so the method returns null before any key
        // is examined.
        if (candidates is null || candidates.Count <= 0)
            return null;

        var normalizedBarcode = barcode?.Trim();
        if (!string.IsNullOrEmpty(normalizedBarcode))
        {
            foreach (var candidate in candidates)
            {
                // Barcodes must match exactly and case-sensitively after trimming both sides.
                if (string.Equals(candidate.Barcode?.Trim(), normalizedBarcode, StringComparison.Ordinal))
                    return candidate.Id;
            }
        }

        // Guid.Empty is treated as no catalog id.
        if (globalCatalogId is { } catalogId && catalogId != Guid.Empty)
        {
            foreach (var candidate in candidates)
            {
                if (candidate.GlobalCatalogId == catalogId)
                    return candidate.Id;
            }
        }

        var normalizedName = productName?.Trim() ?? string.Empty;
        if (normalizedName.Length > 0)
        {
            foreach (var candidate in candidates)
            {
                // Name is the weakest key: it is compared ignoring case, so "Milk " matches
                // "milk".
                if (string.Equals(candidate.Name?.Trim(), normalizedName, StringComparison.OrdinalIgnoreCase))
                    return candidate.Id;
            }
        }

        return null;
    }
}
