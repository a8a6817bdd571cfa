/*
 * Status strings for an external supplier order; only a created order may be delivered or
 * cancelled.
 */
namespace LandeVio.Application.Suppliers;

/// <summary>Статусы заявки поставщика для внешнего магазина.</summary>
public static class ExternalOrderStatuses
{
    public const string Created = "created";
    public const string Delivered = "delivered";
    public const string Cancelled = "cancelled";

    /// <summary>
    /// The match is exact and case-sensitive, so null returns false.
    /// </summary>
    public static bool CanDeliver(string status) => status == Created;

    public static bool CanCancel(string status) => status == Created;
}
