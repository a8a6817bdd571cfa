using LandeVio.Domain;
using LandeVio.Domain.Network;

namespace LandeVio.Application.Mobile;

/// <summary>
/// Подтверждённое внутреннее перемещение «склад ↔ витрина» из Android-журнала:
/// записывается как подтверждённая строка <see cref="StockTransfer"/>. Подтверждённое
/// перемещение со склада на витрину прибавляет витрину, обратное — вычитает.
/// Остаток в целом (on-hand) от внутреннего перемещения не меняется.
/// </summary>
public static class MobileStockMoveOperations
{
    /// <param name="moveId">
    /// Стабильный id перемещения, переданный клиентом. Повторное подтверждение того же
    /// запроса даёт тот же id строки журнала. null — новый случайный id.
    /// </param>
    public static Outcome Apply(
        ReferenceDataSnapshot snapshot,
        Guid storeId,
        Guid productId,
        decimal quantity,
        StockLocation from,
        StockLocation to,
        DateTimeOffset nowUtc,
        Guid? userId = null,
        Guid? moveId = null)
    {
        if (quantity <= 0m)
        {
            throw new LandeVioDomainException("Укажите количество больше нуля.");
        }

        // Casts from client input can produce undefined enum values; these are rejected before any
        // stock is computed.
        if (!Enum.IsDefined(from) || !Enum.IsDefined(to))
        {
            throw new LandeVioDomainException("Неизвестное место хранения.");
        }

        if (from == to)
        {
            throw new LandeVioDomainException("Начальное и конечное место должны отличаться.");
        }

        var product = snapshot.Products.FirstOrDefault(p => p.Id == productId)
            ?? throw new LandeVioDomainException("Товар не найден.");

        // A repeat of a recorded move id gives the recorded row and changes nothing.
        var transferId = DeterministicMoveId(moveId);
        if (snapshot.StockTransfers?.FirstOrDefault(t => t.Id == transferId) is { } recorded)
        {
            return new Outcome(snapshot, recorded);
        }

        // Витрина — часть общего остатка (витрина ≤ остаток всего). Перемещение ограничивается
        // доступным количеством в исходном месте; если ничего не доступно — ошибка.
        var onHand = snapshot.Lots
            .Where(l => l.ProductId == productId)
            .Sum(l => l.QuantityBase);
        var gross = SalesFloorGross(snapshot.StockTransfers, productId, onHand);
        // Back room stock is derived as on-hand minus floor, so it is never stored separately.
        var available = from == StockLocation.Floor ? gross : onHand - gross;
        if (available <= 0m)
        {
            throw new LandeVioDomainException(
                from == StockLocation.Floor
                    ? $"«{product.NameRu}»: на витрине нет остатка для перемещения."
                    : $"«{product.NameRu}»: на складе нет остатка для перемещения.");
        }

        // An over-large request is silently reduced: asking 10 with 4 available records 4, and the
        // returned Transfer shows the applied amount.
        var applied = Math.Min(quantity, available);
        var transfer = new StockTransfer(
            transferId,
            storeId,
            productId,
            product.NameRu,
            from,
            to,
            applied,
            TransferStatus.Confirmed,
            nowUtc,
            userId,
            nowUtc);

        var transfers = new List<StockTransfer>(snapshot.StockTransfers ?? [])
        {
            transfer
        };

        return new Outcome(snapshot with { StockTransfers = transfers }, transfer);
    }

    /// <summary>
    /// Витрина после подтверждённых перемещений, ограниченная диапазоном от нуля до общего остатка.
    /// </summary>
    private static decimal SalesFloorGross(
        IReadOnlyList<StockTransfer> transfers,
        Guid productId,
        decimal total)
    {
        // Only confirmed transfers of this product count; movement in either direction is counted
        // whenever Floor is on that side.
        decimal floor = 0m;
        foreach (var transfer in transfers ?? [])
        {
            if (transfer.Status != TransferStatus.Confirmed || transfer.ProductId != productId)
            {
                continue;
            }

            if (transfer.ToLocation == StockLocation.Floor)
            {
                floor += transfer.QuantityBase;
            }

            if (transfer.FromLocation == StockLocation.Floor)
            {
                floor -= transfer.QuantityBase;
            }
        }

        // Clamping hides history that went negative or exceeds current lots, e.g. floor 12 with
        // on-hand 8 reads as 8, leaving 0 in the back room.
        return Math.Clamp(floor, 0m, total);
    }

    /// <summary>
    /// Детерминированный id перемещения: id клиента с последним байтом XOR 0x3D
    /// (не совпадает с самим клиентским id). Без id клиента — новый id.
    /// </summary>
    private static Guid DeterministicMoveId(Guid? moveId)
    {
        if (moveId is not { } id)
        {
            return Guid.NewGuid();
        }

        var bytes = id.ToByteArray();
        bytes[15] ^= 0x3D; // повторный запрос даёт тот же id строки
        return new Guid(bytes);
    }

    public sealed record Outcome(
        ReferenceDataSnapshot Snapshot,
        StockTransfer Transfer);
}
