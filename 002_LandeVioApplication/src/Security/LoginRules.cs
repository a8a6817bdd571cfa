using LandeVio.Domain;

namespace LandeVio.Application.Security;

/// <summary>
/// Pure role gates for "who may sign into which client". Kept stateless so the
/// cross-client combinations can be tested without a database.
/// null means the role is acceptable for that client.
/// </summary>
public static class LoginRules
{
    public static string? ErpLoginRefusal(UserRole role)
    {
        // The returned text is shown to the user. Any role not listed here, including new ones, is
        // allowed into ERP by default.
        return role switch
        {
            UserRole.Cashier => "ERP is not available for cashier accounts.",
            UserRole.Delivery => "Кабинет доставщика доступен только в мобильном приложении LANDEVIO ERP.",
            _ => null
        };
    }

    /// <summary>null means the account may operate POS.</summary>
    public static string? PosLoginRefusal(UserRole role)
    {
        // Keep this aligned with CanOperatePos: both refuse Delivery only.
        return role == UserRole.Delivery
            ? "Кабинет доставщика доступен только в мобильном приложении LANDEVIO ERP."
            : null;
    }

    /// <summary>
    /// Mobile launch mode for a role. Delivery never enters cashier listening mode.
    /// </summary>
    public static string MobileMode(UserRole role, string? preferredMode)
    {
        // Delivery is forced to Owner before preferredMode is read, so a client cannot request
        // CashierPos for it.
        if (role == UserRole.Delivery)
        {
            return "Owner";
        }

        // Cashiers always get CashierPos. Other roles get it only when they ask for it
        // (case-insensitive); a null preference gives Owner.
        return role == UserRole.Cashier
            || string.Equals(preferredMode, "CashierPos", StringComparison.OrdinalIgnoreCase)
            ? "CashierPos"
            : "Owner";
    }

    public static bool CanOperatePos(UserRole role) => role != UserRole.Delivery;
}
