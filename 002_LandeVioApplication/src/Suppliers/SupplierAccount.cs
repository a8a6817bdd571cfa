namespace LandeVio.Application.Suppliers;

/// <summary>Полная запись учётки поставщика.</summary>
public sealed record SupplierAccount(
    Guid Id,
    string Name,
    string ContactEmail,
    string PasswordHash,
    string? Phone,
    string? Region,
    bool IsSuspended,
    DateTimeOffset CreatedAtUtc,
    Guid? BusinessId = null,
    bool SelfDisabled = false,
    decimal? MinOrderTotal = null);
