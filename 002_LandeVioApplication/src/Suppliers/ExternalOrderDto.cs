namespace LandeVio.Application.Suppliers;

/// <summary>
/// Заявка поставщика для внешнего магазина. Read-model для UI.
/// </summary>
public sealed record ExternalOrderDto(
    Guid Id,
    Guid RecipientId,
    string RecipientName,
    string Status,
    string? Note,
    string? Currency,
    decimal Total,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? DeliveredAtUtc,
    IReadOnlyList<ExternalOrderLineDto> Lines);
