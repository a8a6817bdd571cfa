/*
 * Checks and cleans marketplace order input. ValidateLines checks the line list as a whole. Each
 * Enforce method throws LandeVioDomainException when its minimum quantity, minimum total or store
 * contact rule fails. The Normalize methods trim free text and cap its length.
 * MarketplaceOrderStatuses lets only requested orders be resolved or cancelled. All members are
 * static and share no state.
 */
using LandeVio.Domain;

namespace LandeVio.Application.Suppliers;

public sealed record MarketplaceBadgeDto(int Requested);

public static class MarketplaceOrderRules
{
    public const int MaxLines = 200;
    public const int MaxNoteLength = 500;
    public const int MaxDeclineReasonLength = 300;

    /// <summary>
    /// Checks run in a fixed order and the first failure throws: missing or empty list, too many
    /// lines, each line's offer and quantity, then duplicates. A list of 201 lines fails on the
    /// count before any line is examined.
    /// </summary>
    public static void ValidateLines(IReadOnlyList<MarketplaceOrderLineRequest> lines)
    {
        if (lines is null || lines.Count == 0)
        {
            throw new LandeVioDomainException("Добавьте хотя бы одну позицию в заказ.");
        }

        if (lines.Count > MaxLines)
        {
            throw new LandeVioDomainException($"Слишком много позиций в заказе (максимум {MaxLines}).");
        }

        foreach (var line in lines)
        {
            if (line.OfferId == Guid.Empty)
            {
                throw new LandeVioDomainException("Каждая строка заказа должна ссылаться на позицию каталога поставщика.");
            }

            if (line.QuantityBase <= 0m)
            {
                throw new LandeVioDomainException("Количество в строке заказа должно быть больше нуля.");
            }
        }

        // Duplicate offer ids shrink the distinct count below the line count. For example, lines
        // for offers A, B, A give 2 against 3 and throw.
        var distinctOffers = lines.Select(line => line.OfferId).Distinct().Count();
        if (distinctOffers != lines.Count)
        {
            throw new LandeVioDomainException("Позиция каталога указана в заказе дважды — объедините количество в одной строке.");
        }
    }

    /// <summary>Enforce a line's minimum order quantity (units); null/absent = no minimum.</summary>
    public static void EnforceMoq(string offerName, decimal? moq, decimal quantityBase)
    {
        // The pattern `is > 0m` is false for null, zero or negative values, so those mean no
        // minimum. With a minimum of 5, a quantity of 4 throws and a quantity of 5 passes.
        if (moq is > 0m && quantityBase < moq.Value)
        {
            throw new LandeVioDomainException($"Минимальный заказ по позиции «{offerName}» — {moq.Value:0.###}. Увеличьте количество.");
        }
    }

    /// <summary>Enforce a supplier's minimum-order-total (TJS); null/<=0 = no minimum.</summary>
    public static void EnforceMinOrderTotal(decimal? minOrderTotal, decimal orderTotal)
    {
        // A null or non-positive minimum skips the check, and a total exactly equal to the minimum
        // passes.
        if (minOrderTotal is > 0m && orderTotal < minOrderTotal.Value)
        {
            throw new LandeVioDomainException($"Минимальная сумма заказа у этого поставщика — {minOrderTotal.Value:0.##} TJS. Добавьте позиции.");
        }
    }

    /// <summary>
    /// Enforce that the store's address and phone are filled before ordering from a
    /// supplier — the supplier needs them to deliver.
    /// </summary>
    public static void EnforceStoreContact(string? address, string? phone)
    {
        // A whitespace-only address or phone counts as missing.
        if (string.IsNullOrWhiteSpace(address) || string.IsNullOrWhiteSpace(phone))
        {
            throw new LandeVioDomainException(
                "Укажите адрес и телефон магазина в настройках — поставщику нужны контакты для доставки заказа.");
        }
    }

    /// <summary>Trim/bound a free-text note; returns null for empty input.</summary>
    public static string? NormalizeNote(string? note)
    {
        var trimmed = note?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return null;
        }

        // Length is checked after trimming, so surrounding spaces do not count. Longer notes are
        // cut to their first 500 characters rather than rejected.
        return trimmed.Length <= MaxNoteLength ? trimmed : trimmed[..MaxNoteLength];
    }

    public static string? NormalizeDeclineReason(string? reason)
    {
        var trimmed = reason?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return null;
        }

        return trimmed.Length <= MaxDeclineReasonLength ? trimmed : trimmed[..MaxDeclineReasonLength];
    }
}

public static class MarketplaceOrderStatuses
{
    public const string Requested = "requested";
    public const string Confirmed = "confirmed";
    public const string Declined = "declined";
    public const string Cancelled = "cancelled";

    /// <summary>
    /// The comparison uses string ==, which is ordinal and case-sensitive.
    /// </summary>
    public static bool CanResolve(string status) => status == Requested;

    public static bool CanCancel(string status) => status == Requested;
}
