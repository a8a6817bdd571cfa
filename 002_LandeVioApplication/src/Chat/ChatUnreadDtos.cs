namespace LandeVio.Application.Chat;

/// <summary>Суммарное и по-тредное число непрочитанных входящих сообщений.</summary>
public sealed record ChatUnreadDto(int TotalUnread, IReadOnlyList<ChatThreadUnreadDto> Threads);

/// <summary>Непрочитанных входящих в одном треде.</summary>
public sealed record ChatThreadUnreadDto(Guid ThreadId, int Unread);
