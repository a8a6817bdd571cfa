/*
 * Holds the fixed set of section keys that an owner can switch off for management users, with
 * Russian display labels, and converts the stored list of switched-off keys between JSON and an
 * ordinal string set. Parse and Serialize both drop keys that IsKnown rejects. Serialize sorts by
 * catalog position from OrderOf, so equal sets produce identical JSON. IsDisabledFor parses the
 * JSON on every call and only ever restricts the Management role.
 */
namespace LandeVio.Application.Erp;

using System.Text.Json;
using LandeVio.Domain;

/// <summary>
/// Catalog and helpers for owner-managed manager feature toggles.
/// </summary>
public static class ManagerFeatures
{
    public const string Dashboard = "dashboard";
    public const string Network = "network";
    public const string Staff = "staff";
    public const string Replenishment = "replenishment";
    public const string Search = "search";
    public const string Prices = "prices";
    public const string Transfers = "transfers";
    public const string Suppliers = "suppliers";
    public const string Chat = "chat";
    public const string Approvals = "approvals";

    /// <summary>Display order + full catalog of toggleable keys.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        Dashboard, Network, Staff, Replenishment, Search, Prices, Transfers, Suppliers, Chat, Approvals,
    ];

    /// <summary>
    /// Keys outside the catalog are shown as the raw key.
    /// </summary>
    public static string Label(string key) => key switch
    {
        Dashboard => "Дашборд",
        Network => "Магазины и склады",
        Staff => "Сотрудники",
        Replenishment => "Пополнение",
        Search => "Поиск по сети",
        Prices => "Цены",
        Transfers => "Перемещения",
        Suppliers => "Поставщики",
        Chat => "Чат",
        Approvals => "Согласования",
        _ => key,
    };

    /// <summary>
    /// Matching is ordinal, so "Chat" is not a known key.
    /// </summary>
    public static bool IsKnown(string key) => key is not null && All.Contains(key, StringComparer.Ordinal);

    public static int OrderOf(string key)
    {
        // Linear scan of All; for example, "search" returns 4.
        for (var i = 0; i < All.Count; i++)
        {
            if (string.Equals(All[i], key, StringComparison.Ordinal))
            {
                return i;
            }
        }

        // Unknown keys sort after every catalog key.
        return int.MaxValue;
    }

    /// <summary>Parse stored JSON; corrupted payload returns an empty set rather than throwing.</summary>
    public static IReadOnlySet<string> Parse(string? disabledFeaturesJson)
    {
        if (string.IsNullOrWhiteSpace(disabledFeaturesJson))
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }

        try
        {
            // A JSON literal null deserializes to null, hence the empty-array fallback.
            var arr = JsonSerializer.Deserialize<string[]>(disabledFeaturesJson) ?? [];
            // Null elements and unknown keys are dropped, and duplicates collapse.
            return arr.Where(IsKnown).ToHashSet(StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            // Malformed JSON or non-string elements yield an empty set, meaning nothing is
            // disabled.
            return new HashSet<string>(StringComparer.Ordinal);
        }
    }

    /// <summary>Serialize toggles stably (catalog order, de-duplicated).</summary>
    public static string Serialize(IEnumerable<string> disabledFeatures)
    {
        var ordered = disabledFeatures
            .Where(IsKnown)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(OrderOf)
            .ToArray();
        // For example, ["chat","dashboard","chat","x"] becomes ["dashboard","chat"].
        return JsonSerializer.Serialize(ordered);
    }

    public static bool IsDisabledFor(UserRole role, string? disabledFeaturesJson, string feature)
    {
        // Every other role, including Owner, is never restricted.
        if (role != UserRole.Management) return false;
        var off = Parse(disabledFeaturesJson);
        return off.Contains(feature);
    }

    public static string DisabledMessage(string feature) =>
        $"Владелец ограничил вам доступ к разделу «{Label(feature)}».";
}
