/*
 * Groups review rows into lists by readiness and destination, with flags that tell whether a group
 * has rows.
 */
namespace LandeVio.Application.Importing;

public sealed record SupplierImportPartition(
    IReadOnlyList<ImportReviewRow> All,
    IReadOnlyList<ImportReviewRow> Ready,
    IReadOnlyList<ImportReviewRow> Warehouse,
    IReadOnlyList<ImportReviewRow> Catalog,
    IReadOnlyList<ImportReviewRow> NotReady)
{
    /// <summary>
    /// Each flag only checks Count, so an empty list gives false.
    /// </summary>
    public bool HasWarehouseRows => Warehouse.Count > 0;
    public bool HasCatalogRows => Catalog.Count > 0;
    public bool HasNotReadyRows => NotReady.Count > 0;
}
