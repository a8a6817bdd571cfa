/*
 * Records that carry stock transfer tasks between two stores: a read snapshot with status, people,
 * photos, timestamps and product lines, plus the request shapes for creating a task.
 */
namespace LandeVio.Application.Erp;

public sealed record TransferTaskDto(
    Guid Id,
    Guid? TransferRequestId,
    Guid SourceStoreId,
    string SourceStoreName,
    Guid DestinationStoreId,
    string DestinationStoreName,
    string Status,
    string Origin,
    string? Note,
    string? CreatedByName,
    string? ApprovedByName,
    string? DeclineReason,
    string? PickerName,
    string? DistributorName,
    Guid? PreparePhotoId,
    Guid? DeliveryPhotoId,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? ApprovedAtUtc,
    DateTimeOffset? ReadyAtUtc,
    DateTimeOffset? PickedUpAtUtc,
    DateTimeOffset? DeliveredAtUtc,
    DateTimeOffset? CompletedAtUtc,
    Guid? CreatedByUserId,
    IReadOnlyList<TransferTaskLineDto> Lines)
{
    /// <summary>
    /// Recomputed on each read from the base quantities of all lines; an empty line list gives 0.
    /// </summary>
    public decimal TotalQuantity => Lines.Sum(x => x.QuantityBase);

    /// <summary>
    /// Lines with no picked quantity count as zero, so picked values of 3 and null give 3.
    /// </summary>
    public decimal PickedQuantity => Lines.Sum(x => x.PickedQuantityBase ?? 0m);
}

public sealed record CreateTransferTaskLineRequest(
    Guid ProductId,
    decimal QuantityBase);

public sealed record CreateTransferTaskRequest(
    Guid SourceStoreId,
    Guid DestinationStoreId,
    string? Note,
    IReadOnlyList<CreateTransferTaskLineRequest> Lines);
