using System.Globalization;
using System.Net;
using System.Text.Json;

namespace LandeVio.Owner.Android;

/// <summary>
/// The texts the screens show for numbers, dates, periods and errors.
/// </summary>
public static class Formats
{
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>An error in words for the status line, without the exception's internals.</summary>
    public static string Friendly(this Exception ex) => ex switch
    {
        TimeoutException or TaskCanceledException => "сервер не ответил вовремя",
        HttpRequestException => "сервер недоступен",
        JsonException or NotSupportedException => "сервер прислал непонятный ответ",
        _ => ex.Message,
    };

    public static bool Contains(string? text, string value) =>
        text is not null && text.Contains(value, StringComparison.OrdinalIgnoreCase);

    /// <summary>The queue and network hint above the status line; null when there is nothing to say.</summary>
    public static string? SyncHint(int pending, bool offline) => (pending, offline) switch
    {
        (0, false) => null,
        (0, true) => "Нет сети — работаем с сохранёнными данными.",
        (_, true) => $"Нет сети · в очереди {pending} — отправим, когда появится связь.",
        _ => $"В очереди на отправку: {pending}.",
    };

    /// <summary>How old a cached answer is, e.g. "обновлено 5 мин назад"; null when never cached.</summary>
    public static string? CacheStamp(DateTimeOffset? updatedAt)
    {
        if (updatedAt is not { } at) return null;
        var age = DateTimeOffset.UtcNow - at;
        if (age < TimeSpan.FromMinutes(1)) return "обновлено только что";
        if (age < TimeSpan.FromHours(1)) return $"обновлено {(int)age.TotalMinutes} мин назад";
        if (age < TimeSpan.FromDays(1)) return $"обновлено {(int)age.TotalHours} ч назад";
        return $"обновлено {at.LocalDateTime:dd.MM.yyyy HH:mm}";
    }

    public static string PeriodTitle(string period) => period switch
    {
        "7d" => "7 дней",
        "30d" => "30 дней",
        _ => "сегодня",
    };

    public static string MoneyText(decimal amount) => amount.ToString("#,0.##", Ru) + " TJS";

    /// <summary>The price a product sells at: its sale price, else its base unit's, else its base price.</summary>
    public static decimal PrimaryPrice(ProductDto product) =>
        product.SalePrice?.Amount
        ?? product.Units.FirstOrDefault(u => u.IsSellable && u.FactorToBase == 1m)?.Price.Amount
        ?? product.BasePrice.Amount;

    /// <summary>Reads a typed number; a comma or a dot may mark the decimals, spaces may group digits.</summary>
    public static bool TryParseDecimal(string? text, out decimal value) =>
        decimal.TryParse(new string((text ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray()).Replace(',', '.'),
            NumberStyles.Number, CultureInfo.InvariantCulture, out value);

    /// <summary>The server's reason for a refusal after <paramref name="fallback"/>, or the HTTP code.</summary>
    public static async Task<string> ReadErrorAsync(this HttpResponseMessage response, string fallback)
    {
        if (response.StatusCode == HttpStatusCode.Unauthorized) return "Требуется вход. Сессия истекла — войдите заново.";
        var body = string.Empty;
        try { body = (await response.Content.ReadAsStringAsync()).Trim(); } catch (Exception) { }
        return string.IsNullOrWhiteSpace(body) ? $"{fallback} (HTTP {(int)response.StatusCode})" : $"{fallback} {body}";
    }
}
