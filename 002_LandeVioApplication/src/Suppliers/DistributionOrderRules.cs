/*
 * Validates the lines of a distribution order and normalizes its note. ValidateLines throws
 * LandeVioDomainException on the first broken rule. NormalizeNote turns a blank note into null and
 * caps its length.
 */
using LandeVio.Domain;

namespace LandeVio.Application.Suppliers;

/// <summary>Validation for supplier-published distribution orders.</summary>
public static class DistributionOrderRules
{
    public const int MaxLines = 200;
    public const int MaxNoteLength = 500;
    public const int MaxTextLength = 300;

    public static void ValidateLines(IReadOnlyList<DistributionOrderLineRequest>? lines)
    {
        // A null list counts as empty and is rejected the same way.
        if (lines is null || lines.Count <= 0)
            throw new LandeVioDomainException("Добавьте хотя бы одну позицию в заказ.");

        if (lines.Count > MaxLines)
            throw new LandeVioDomainException($"Слишком много позиций в заказе (максимум {MaxLines}).");

        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line.ProductName))
                throw new LandeVioDomainException("Укажите название товара в каждой строке заказа.");

            // The length is measured after trimming, so surrounding whitespace does not count
            // toward the 300-character limit.
            if (line.ProductName.Trim().Length > MaxTextLength)
                throw new LandeVioDomainException("Название товара в строке заказа слишком длинное.");

            if (line.QuantityBase <= 0)
                throw new LandeVioDomainException("Количество в строке заказа должно быть больше нуля.");

            if (line.UnitCost <= 0)
                throw new LandeVioDomainException("Закупочная цена в строке заказа должна быть больше нуля.");

            // Sale price is optional: null passes, and zero passes too, because only negative
            // values are rejected.
            if (line.SalePrice is { } sale && sale < 0)
                throw new LandeVioDomainException("Цена продажи в строке заказа не может быть отрицательной.");
        }
    }

    /// <summary>Trims optional order note before persisting.</summary>
    public static string? NormalizeNote(string? note)
    {
        // A null or whitespace-only note becomes null after trimming.
        var trimmed = note?.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return null;

        // Longer notes are cut rather than rejected: a 600-character note keeps its first 500
        // characters.
        return trimmed.Length <= MaxNoteLength ? trimmed : trimmed[..MaxNoteLength];
    }
}
