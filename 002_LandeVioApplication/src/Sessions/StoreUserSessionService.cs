/*
 * Three immutable records describe store users: one reads a user back with their job details, one
 * carries what is needed to create a user, and one carries changes to an existing user.
 */
using LandeVio.Domain;

namespace LandeVio.Application.Sessions;

/// <summary>
/// Identity, store, role and active flag are required, while every employment detail defaults to
/// null.
/// </summary>
public sealed record UserManagementDto(
    Guid Id,
    Guid StoreId,
    string UserName,
    string DisplayName,
    UserRole Role,
    bool IsActive,
    string? Phone = null,
    string? Position = null,
    decimal? Salary = null,
    string? SalaryCurrency = null,
    string? WorkSchedule = null,
    DateOnly? HireDate = null,
    string? Comment = null);

/// <summary>
/// Carries a Password string and no Id or IsActive.
/// </summary>
public sealed record CreateStoreUserRequest(
    Guid StoreId,
    string UserName,
    string DisplayName,
    string Password,
    UserRole Role,
    string? Phone = null,
    string? Position = null,
    decimal? Salary = null,
    string? SalaryCurrency = null,
    string? WorkSchedule = null,
    DateOnly? HireDate = null,
    string? Comment = null);

/// <summary>
/// Has no store, user name, display name or role fields. NewPassword must be passed by position but
/// may be null.
/// </summary>
public sealed record UpdateStoreUserRequest(
    bool IsActive,
    string? NewPassword,
    string? Phone = null,
    string? Position = null,
    decimal? Salary = null,
    string? SalaryCurrency = null,
    string? WorkSchedule = null,
    DateOnly? HireDate = null,
    string? Comment = null);
