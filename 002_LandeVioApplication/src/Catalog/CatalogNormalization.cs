using System.Text.RegularExpressions;

namespace LandeVio.Application.Catalog;

/// <summary>
/// Единая правило нормализации имени для дедупликации каталога запчастей:
/// trim → схлопывание пробельных серий в один пробел → ToLowerInvariant.
/// </summary>
public static partial class CatalogNormalization
{
    // Серии пробельных символов.
    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRuns();

    /// <summary>
    /// Свернутый вид имени: trim, схлопывание пробельных серий в один пробел,
    /// ToLowerInvariant. Пустое или из одних пробелов – пустая строка.
    /// </summary>
    public static string Normalize(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }

        // Trim first so edge whitespace is dropped rather than collapsed to a space. Invariant
        // casing keeps keys independent of server culture. Example: "  Brake   Pad " becomes
        // "brake pad".
        return WhitespaceRuns().Replace(name.Trim(), " ").ToLowerInvariant();
    }
}
