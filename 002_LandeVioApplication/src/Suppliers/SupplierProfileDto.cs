namespace LandeVio.Application.Suppliers;

/// <summary>Профиль поставщика в read-виде — без PasswordHash.</summary>
public sealed record SupplierProfileDto(
    Guid Id,
    string Name,
    string ContactEmail,
    string? Phone,
    string? Region,
    DateTimeOffset CreatedAtUtc,
    decimal? MinOrderTotal = null);
