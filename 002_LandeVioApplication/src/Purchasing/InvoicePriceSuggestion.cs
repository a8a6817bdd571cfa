using System.Globalization;

namespace LandeVio.Application.Purchasing;

/// <summary>
/// Расчёт цены за штуку по цене упаковки в накладной. Округление вверх до ближайших 0.5 —
/// кассиру удобнее видеть «кратные» цены (например, 5.5 или 6, а не 5.47).
///
/// Пример: упаковка 65₽, 12 штук → 65/12 = 5.4167 → вверх до 0.5 → 5.5.
/// </summary>
public static class InvoicePriceSuggestion
{
    /// <summary>
    /// Zero or negative price or count yields 0, which FormatPiecePrice renders as an empty string,
    /// so callers can show a blank suggestion.
    /// </summary>
    public static decimal SuggestPiecePrice(decimal packageSalePrice, int packageCount)
    {
        if (packageSalePrice <= 0m || packageCount <= 0)
        {
            return 0m;
        }

        var raw = packageSalePrice / packageCount;
        // Doubling, ceiling, then halving rounds up to the next 0.5: 5.4167 → 10.8334 → 11 → 5.5.
        return Math.Ceiling(raw * 2m) / 2m;
    }

    public static string FormatPiecePrice(decimal value)
    {
        if (value <= 0m)
        {
            return string.Empty;
        }

        // Whole values print without decimals (6), halves with one digit (5.5).
        return value == Math.Truncate(value)
            ? value.ToString("0", CultureInfo.InvariantCulture)
            : value.ToString("0.0", CultureInfo.InvariantCulture);
    }
}
