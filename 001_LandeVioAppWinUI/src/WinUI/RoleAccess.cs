using LandeVio.Application.Security;
using LandeVio.Domain;

namespace LandeVio.App.WinUI;

/// <summary>
/// What each role may open and change. The owner and admins see everything; a manager sees all
/// but the settings; warehouse staff keep the catalog, stock, suppliers and deliveries; a cashier
/// works the till. Stock changes directly only outside the till, and through a sale, return or
/// withdrawal only for roles that sell.
/// </summary>
public static class RoleAccess
{
    public static IReadOnlySet<AppModule> VisibleModules(UserRole role) => role switch
    {
        UserRole.Owner or UserRole.Admin => Enum.GetValues<AppModule>().ToHashSet(),
        UserRole.Manager => Enum.GetValues<AppModule>().Where(module => module != AppModule.Settings).ToHashSet(),
        UserRole.Warehouse => new HashSet<AppModule> { AppModule.ProductCatalog, AppModule.Inventory, AppModule.Suppliers, AppModule.PurchaseDocuments },
        UserRole.Cashier => new HashSet<AppModule> { AppModule.SalesTills },
        _ => new HashSet<AppModule>()
    };

    public static bool CanEditInventoryDirectly(UserRole role)
        => role is UserRole.Owner or UserRole.Admin or UserRole.Manager or UserRole.Warehouse;

    public static bool CanChangeInventoryThroughTransaction(UserRole role)
        => role is UserRole.Owner or UserRole.Admin or UserRole.Manager or UserRole.Cashier;
}
