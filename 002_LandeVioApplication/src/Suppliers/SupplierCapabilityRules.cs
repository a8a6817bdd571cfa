/*
 * Validates supplier input and throws LandeVioDomainException with a user-facing Russian message
 * on the first broken rule. The two name validators trim the name, reject it if it is empty or
 * over 200 characters, and return the trimmed value for the caller to use. Line validation checks
 * the list and then each line, and returns nothing.
 */
using LandeVio.Domain;

namespace LandeVio.Application.Suppliers;

/// <summary>
/// Доменные правила проверки поставщиков и поставок.
/// </summary>
public static class SupplierCapabilityRules
{
    public const int MaxNameLength = 200;
    public const int MaxTextLength = 300;
    public const int MaxNoteLength = 500;
    public const int MaxLines = 200;

    public static string ValidateSupplierName(string? name)
    {
        // Null and whitespace-only input both become empty and are rejected, while "  Acme  "
        // returns "Acme".
        var normalized = name?.Trim() ?? string.Empty;
        if (normalized.Length == 0)
            throw new LandeVioDomainException("Укажите название поставщика.");

        if (normalized.Length > MaxNameLength)
            throw new LandeVioDomainException($"Название поставщика слишком длинное (максимум {MaxNameLength} символов).");

        return normalized;
    }

    public static string ValidateRecipientName(string? name)
    {
        var normalized = name?.Trim() ?? string.Empty;
        if (normalized.Length == 0)
            throw new LandeVioDomainException("Укажите название магазина-получателя.");

        if (normalized.Length > MaxNameLength)
            throw new LandeVioDomainException($"Название магазина-получателя слишком длинное (максимум {MaxNameLength} символов).");

        return normalized;
    }

    public static void ValidateExternalLines(IReadOnlyList<ExternalOrderLineRequest> lines)
    {
        // A null list is caught here, before Count is read, and gets the same message as an empty
        // list.
        if (lines is null || lines.Count <= 0)
            throw new LandeVioDomainException("Добавьте хотя бы одну позицию в поставку.");

        if (lines.Count > MaxLines)
            throw new LandeVioDomainException($"Слишком много позиций в поставке (максимум {MaxLines}).");

        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line.ProductName))
                throw new LandeVioDomainException("Укажите название товара в каждой строке поставки.");

            // Length is measured after trimming, so surrounding spaces don't count toward the
            // 300-character limit.
            if (line.ProductName.Trim().Length > MaxTextLength)
                throw new LandeVioDomainException("Название товара в строке поставки слишком длинное.");

            if (line.QuantityBase <= 0)
                throw new LandeVioDomainException("Количество в строке поставки должно быть больше нуля.");

            // Zero and negative prices are rejected, and no upper bound is checked.
            if (line.UnitPrice <= 0)
                throw new LandeVioDomainException("Цена в строке поставки должна быть больше нуля.");
        }
    }
}
