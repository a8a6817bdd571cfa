/*
 * Removes salary data from staff rosters unless the role is Master or Manager, and totals monthly
 * payroll under the same role check.
 */
using System.Collections.Generic;
using System.Linq;
using LandeVio.Domain;

namespace LandeVio.Application.Erp;

/// <summary>Staff salaries viewing RBAC (MANAGER/MASTER). Faqat UI mask emas,
/// backend shaklantiradi: boshqa rollarda salary maydonlari null
/// qaytariladi (serverdan chiqmaydi).</summary>
public static class StaffRosterVisibility
{
    public static bool CanSeeSalary(UserRole role) =>
        role is UserRole.Master or UserRole.Manager;

    public static IReadOnlyList<StaffRosterStoreDto> Apply(
        IReadOnlyList<StaffRosterStoreDto> roster, UserRole role)
    {
        // Allowed roles get the same list back; other roles get copies made with `with`, so the
        // input records stay unchanged.
        if (CanSeeSalary(role)) return roster;
        return roster.Select(s => s with
        {
            MonthlyPayroll = null,
            Staff = s.Staff.Select(e => e with { Salary = null, SalaryCurrency = null }).ToList(),
        }).ToList();
    }

    /// <summary>
    /// Gives null for other roles or when every payroll is null; otherwise null payrolls count as
    /// zero, so 1000, null and 500 sum to 1500.
    /// </summary>
    public static decimal? TotalMonthlyPayroll(
        IReadOnlyList<StaffRosterStoreDto> roster, UserRole role)
        => CanSeeSalary(role) && roster.Any(s => s.MonthlyPayroll != null)
            ? roster.Sum(s => s.MonthlyPayroll ?? 0)
            : null;
}
