using LandeVio.Domain;

namespace LandeVio.Application.Finance;

/// <summary>
/// Checks a proposed debt against the debtor's configured debt limit.
/// </summary>
public static class DebtLimitPolicy
{
    /// <summary>Normalised key so the same debtor maps to one limit regardless of spacing/case.</summary>
    public static string NormalizeDebtorKey(string debtorName)
    {
        // Blank names all collapse to the empty key.
        if (string.IsNullOrWhiteSpace(debtorName))
            return string.Empty;
        // A null separator array splits on any whitespace, so "  Ali   Karimov " becomes "ali
        // karimov".
        var collapsed = string.Join(' ',
            debtorName.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        return collapsed.ToLowerInvariant();
    }

    /// <summary>
    /// Invariant culture with "0.##" prints 1500.5 as "1500.5" whatever the server locale is.
    /// </summary>
    public static string ViolationMessage(string debtorName, decimal limit, decimal outstanding)
        => $"Лимит долга клиента {debtorName}: {limit.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}. " +
           $"Текущий долг {outstanding.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}.";

    /// <summary>
    /// Reaching the limit exactly is allowed: with limit 1000, outstanding 800 and new 200 the
    /// check passes, while 200.01 fails.
    /// </summary>
    public static bool ExceedsLimit(decimal limit, decimal outstanding, decimal newAmount)
        => outstanding + newAmount > limit;

    /// <summary>
    /// Throws when adding <paramref name="newAmount"/> would exceed the debtor's limit.
    /// No-op when there is no limit configured.
    /// </summary>
    public static void EnsureWithinLimit(string debtorName, decimal? limit, decimal outstanding,
        decimal newAmount)
    {
        // A null limit means no limit; a limit of zero still blocks any positive new debt.
        if (limit is null)
            return;
        if (ExceedsLimit(limit.Value, outstanding, newAmount))
            throw new LandeVioDomainException(ViolationMessage(debtorName, limit.Value, outstanding));
    }
}
