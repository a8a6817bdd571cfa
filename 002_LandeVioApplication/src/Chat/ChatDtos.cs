namespace LandeVio.Application.Chat;

/// <summary>
/// A chat thread as the list shows it: the last message's preview, sender and time (null while the
/// thread is empty), LastSeq the number of its newest message.
/// </summary>
public sealed record ChatThreadDto(
    Guid Id,
    string Title,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? LastMessageAtUtc,
    string? LastMessagePreview,
    string? LastSenderName,
    int UnreadCount,
    long LastSeq = 0)
{
    /// <summary>Settable so a copy can show the unread count the window computed.</summary>
    public int UnreadCount { get; set; } = UnreadCount;
}

/// <summary>One message; Seq numbers the thread's messages in order.</summary>
public sealed record ChatMessageDto(
    Guid Id,
    Guid ThreadId,
    long Seq,
    Guid? SenderUserId,
    string SenderName,
    string Body,
    DateTimeOffset CreatedAtUtc);

public sealed record CreateChatThreadRequest(string Title);

public sealed record SendChatMessageRequest(string Body);

/// <summary>Marks the thread read up to and including message LastReadSeq.</summary>
public sealed record MarkChatReadRequest(long LastReadSeq);
