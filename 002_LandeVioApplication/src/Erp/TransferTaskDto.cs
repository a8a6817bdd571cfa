namespace LandeVio.Application.Erp;

/// <summary>Outstanding transfer-task counts for the sidebar badges.</summary>
public sealed record TransferTaskBadgeDto(
    int PendingApproval,
    int ToPick,
    int ToMove,
    int InTransit,
    int AwaitingAccept);

/// <summary>Proof photo metadata.</summary>
public sealed record ProofPhotoDto(
    Guid Id,
    Guid TaskId,
    string Kind,
    string UploadedByName,
    string ContentType,
    int ByteSize,
    DateTimeOffset CreatedAtUtc);

/// <summary>Request to decline a transfer task.</summary>
public sealed record DeclineTransferTaskRequest(string Reason);

/// <summary>Record a picked quantity (base units) for one task line.</summary>
public sealed record SetPickedLineRequest(decimal PickedQuantityBase);
