using LandeVio.Domain;

namespace LandeVio.Application.Chat;

/// <summary>
/// Чистые правила чата (без I/O): ключи участников, нормализация текста,
/// непрочитанных, прочитанного курсора и превью. Тестируется изолированно.
/// </summary>
public static class ChatPolicy
{
    /// <summary>Тред командного чата с администраторами.</summary>
    public const string StaffThreadKind = "staff";

    /// <summary>Отправитель — пользователь.</summary>
    public const string UserSenderKind = "user";

    public const string DefaultThreadTitle = "Общий чат";

    public const int MaxBodyLength = 2000;
    public const int MaxTitleLength = 120;
    public const int PreviewLength = 120;

    public const int DefaultPageSize = 50;
    public const int MinPageSize = 1;
    public const int MaxPageSize = 200;

    /// <summary>Ключ участника-пользователя.</summary>
    public static string UserParticipantKey(Guid userId) => $"user:{userId:N}";

    /// <summary>Ключ участника-поставщика.</summary>
    public static string SupplierParticipantKey(Guid supplierId) => $"supplier:{supplierId:N}";

    /// <summary>Обрезает текст; пустой или слишком длинный — доменная ошибка.</summary>
    public static string NormalizeBody(string? body)
    {
        // Trimming comes before both checks: whitespace-only input is rejected as empty, and
        // surrounding spaces do not count toward the limit.
        var value = body?.Trim() ?? string.Empty;
        if (value.Length == 0)
        {
            throw new LandeVioDomainException("Сообщение не может быть пустым.");
        }

        if (value.Length > MaxBodyLength)
        {
            throw new LandeVioDomainException(
                $"Сообщение слишком длинное (максимум {MaxBodyLength} символов).");
        }

        return value;
    }

    /// <summary>Обрезает название чата; пустое или слишком длинное — ошибка.</summary>
    public static string NormalizeTitle(string? title)
    {
        // Same rule as the body: trim first, then reject empty or over MaxTitleLength.
        var value = title?.Trim() ?? string.Empty;
        if (value.Length == 0)
        {
            throw new LandeVioDomainException("Укажите название чата.");
        }

        if (value.Length > MaxTitleLength)
        {
            throw new LandeVioDomainException(
                $"Название чата слишком длинное (максимум {MaxTitleLength} символов).");
        }

        return value;
    }

    /// <summary>Непрочитанных = сообщения с sequence &gt; lastReadSeq, но не меньше нуля.</summary>
    public static int ComputeUnread(long lastSeq, long lastReadSeq)
    {
        // A negative cursor counts as zero, so unread never exceeds lastSeq.
        var read = Math.Max(0L, lastReadSeq);
        var unread = lastSeq - read;
        // Caps at int.MaxValue before the cast so a huge gap cannot wrap negative. A cursor at or
        // past lastSeq yields 0; e.g. lastSeq 10, lastReadSeq 7 gives 3.
        return unread > 0 ? (int)Math.Min(int.MaxValue, unread) : 0;
    }

    /// <summary>Прочитанный курсор не отрицателен.</summary>
    public static long ClampReadSeq(long requestedLastSeq) =>
        Math.Max(0L, requestedLastSeq);

    /// <summary>Размер страницы истории, ограниченный допустимым диапазоном.</summary>
    public static int ClampPageSize(int? limit) =>
        Math.Clamp(limit ?? DefaultPageSize, MinPageSize, MaxPageSize);

    /// <summary>Короткое превью тела сообщения для списка чатов.</summary>
    public static string BuildPreview(string body)
    {
        var trimmed = body.Trim();
        // Longer text keeps the first PreviewLength characters plus an ellipsis, so a preview can
        // be 121 characters.
        return trimmed.Length <= PreviewLength ? trimmed : trimmed[..PreviewLength] + "…";
    }
}
