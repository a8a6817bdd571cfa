namespace LandeVio.Domain.Security;

public sealed record UserAccount(
    Guid Id,
    Guid StoreId,
    string UserName,
    string DisplayName,
    UserRole Role,
    bool IsActive,
    string PasswordHash);
