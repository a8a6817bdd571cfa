/*
 * Immutable records carry a staff roster grouped by store, with each employee's nullable HR
 * details, plus a separate bundle of those HR fields.
 */
using LandeVio.Domain;

namespace LandeVio.Application.Erp;

/// <summary>
/// Staff roster with HR profile: phone, position, salary, hire dates.
/// </summary>
public sealed record EmployeeProfileDto(
    Guid Id,
    Guid StoreId,
    string StoreName,
    string UserName,
    string DisplayName,
    UserRole Role,
    bool IsActive,
    string? Phone,
    string? Position,
    decimal? Salary,
    string? SalaryCurrency,
    string? WorkSchedule,
    DateOnly? HireDate,
    string? Comment);

/// <summary>
/// One store's slice of the roster; MonthlyPayroll is nullable, so it can be absent while Staff is
/// still listed.
/// </summary>
public sealed record StaffRosterStoreDto(
    Guid StoreId,
    string StoreName,
    string StoreType,
    decimal? MonthlyPayroll,
    IReadOnlyList<EmployeeProfileDto> Staff);

public sealed record StaffRosterDto(
    int Days,
    bool IncludesSalary,
    decimal? TotalMonthlyPayroll,
    IReadOnlyList<StaffRosterStoreDto> Stores);

/// <summary>
/// Every parameter defaults to null, so a caller can set only what it has, e.g. new
/// EmployeeHrFields(Phone: p) leaves the other six fields null.
/// </summary>
public sealed record EmployeeHrFields(
    string? Phone = null,
    string? Position = null,
    decimal? Salary = null,
    string? SalaryCurrency = null,
    string? WorkSchedule = null,
    DateOnly? HireDate = null,
    string? Comment = null);
