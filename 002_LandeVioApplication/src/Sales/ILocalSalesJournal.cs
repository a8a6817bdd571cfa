/*
 * Per-store local journal of sales: it loads a store's recorded sales, and it records one sale
 * together with the inventory movements and audit events that the sale produced.
 */
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Sales;
using LandeVio.Domain.Security;

namespace LandeVio.Application.Sales;

public interface ILocalSalesJournal
{
    Task<IReadOnlyList<SaleTransaction>> LoadSalesAsync(Guid storeId, CancellationToken cancellationToken);

    Task RecordSaleAsync(
        SaleTransaction sale,
        IReadOnlyCollection<InventoryMovement> movements,
        IReadOnlyCollection<AuditEvent> auditEvents,
        CancellationToken cancellationToken);
}
