namespace LandeVio.Application.Erp;

using LandeVio.Domain;

/// <summary>Lifecycle states of a cross-branch transfer task.</summary>
public static class TransferTaskStatuses
{
    /// <summary>
    /// These string values are compared with ==, so they must match stored status text exactly,
    /// including case.
    /// </summary>
    public const string PendingApproval = "pending_approval";
    public const string Approved = "approved";
    public const string Rejected = "rejected";
    public const string Picking = "picking";
    public const string Ready = "ready";
    public const string InTransit = "in_transit";
    public const string Delivered = "delivered";
    public const string Completed = "completed";
    public const string Cancelled = "cancelled";

    public static readonly IReadOnlyList<string> All =
    [PendingApproval, Approved, Rejected, Picking, Ready, InTransit, Delivered, Completed, Cancelled];

    /// <summary>Picking starts from an approved task.</summary>
    public static bool CanStartPicking(string status) => status == Approved;

    /// <summary>Picked quantities (short of stock) are editable only while picking.</summary>
    public static bool CanEditPickedLines(string status) => status == Picking;

    /// <summary>
    /// Only a task being picked can become ready; there is no path from approved straight to ready.
    /// </summary>
    public static bool CanMarkReady(string status) => status == Picking;

    /// <summary>
    /// Taking a ready task is the only transition guarded here that leads towards in transit.
    /// </summary>
    public static bool CanTake(string status) => status == Ready;

    /// <summary>
    /// Delivered is not terminal; completion still follows.
    /// </summary>
    public static bool CanMarkDelivered(string status) => status == InTransit;

    /// <summary>
    /// Approve and reject both resolve only from pending approval.
    /// </summary>
    public static bool CanResolveApproval(string status) => status == PendingApproval;

    /// <summary>
    /// Management may cancel anything in flight; others may only cancel a
    /// request nobody acted on yet.
    /// </summary>
    public static bool CanCancel(string status, bool isManagement) =>
        isManagement
            ? status is PendingApproval or Approved or Picking or Ready or InTransit
            : status == PendingApproval;

    /// <summary>Terminal states — no further transitions.</summary>
    public static bool IsTerminal(string status) =>
        status is Rejected or Completed or Cancelled;

    /// <summary>
    /// Unknown statuses display as their raw value, and null as a dash.
    /// </summary>
    public static string Label(string status) => status switch
    {
        PendingApproval => "На согласовании",
        Approved => "Одобрено · ждёт сборки",
        Rejected => "Отклонено",
        Picking => "Сборка",
        Ready => "Готово к отправке",
        InTransit => "В пути",
        Delivered => "Доставлено · ждёт приёмки",
        Completed => "Завершено",
        Cancelled => "Отменено",
        _ => status ?? "—",
    };
}

public static class ProofPhotoKinds
{
    public const string Prepare = "prepare";
    public const string Delivery = "delivery";

    /// <summary>
    /// Comparison is exact and case-sensitive; null is rejected.
    /// </summary>
    public static bool IsValid(string kind) => kind == Prepare || kind == Delivery;
}

/// <summary>Pure, side-effect-free rules for transfer tasks.</summary>
public static class TransferTaskRules
{
    public const int MaxNoteLength = 500;
    public const int MaxDeclineReasonLength = 300;
    public const int MaxLines = 200;
    /// <summary>
    /// 5 * 1024 * 1024 = 5,242,880 bytes.
    /// </summary>
    public const int MaxPhotoBytes = 5 * 1024 * 1024;

    /// <summary>Who decides a pending-approval request.</summary>
    public static bool CanApprove(UserRole role) =>
        role is UserRole.Owner or UserRole.Management or UserRole.OperationsManager;

    /// <summary>A request created by a warehouse waits for approval; requests from other
    /// roles start approved.</summary>
    public static string InitialStatus(UserRole creatorRole) =>
        creatorRole == UserRole.Warehouse ? TransferTaskStatuses.PendingApproval : TransferTaskStatuses.Approved;

    /// <summary>
    /// Any non-warehouse creator, driver included, is recorded as management origin.
    /// </summary>
    public static string OriginFor(UserRole creatorRole) =>
        creatorRole == UserRole.Warehouse ? "warehouse" : "management";

    /// <summary>Picking is done by a warehouse worker (or management).</summary>
    public static bool CanPick(UserRole role) =>
        role is UserRole.Owner or UserRole.Management or UserRole.Warehouse or UserRole.OperationsManager;

    /// <summary>Transport is done by a driver (or management).</summary>
    public static bool CanTransport(UserRole role) => role
        is UserRole.Owner or UserRole.Management or UserRole.Driver or UserRole.OperationsManager;

    public static string NormalizeNote(string? note)
    {
        var trimmed = (note ?? string.Empty).Trim();
        // Trims before truncating, so surrounding whitespace does not count towards the
        // 500-character limit; null becomes empty.
        return trimmed.Length <= MaxNoteLength ? trimmed : trimmed[..MaxNoteLength];
    }

    public static string NormalizeDeclineReason(string? reason)
    {
        var trimmed = (reason ?? string.Empty).Trim();
        // Same rule as notes with a 300-character cap.
        return trimmed.Length <= MaxDeclineReasonLength ? trimmed : trimmed[..MaxDeclineReasonLength];
    }

    /// <summary>Checks the magic bytes of a JPEG.</summary>
    public static bool LooksLikeJpeg(ReadOnlySpan<byte> bytes) =>
        bytes.Length > 2 && bytes[0] == 0xFF && bytes[1] == 0xD8;
}
