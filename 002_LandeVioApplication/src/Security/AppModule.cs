/*
 * Application modules with explicit values; the later members are aliases that reuse an earlier
 * module's number.
 */
namespace LandeVio.Application.Security;

public enum AppModule
{
    Pos = 0,
    Inventory = 1,
    Suppliers = 2,
    Purchases = 3,
    Reports = 4,
    Analytics = 5,
    Erp = 6,
    Cashiers = 7,
    Administration = 8,
    Products = 9,
    Sales = 10,
    Customers = 11,
    Finance = 12,
    Transfers = 13,
    // The window's names for the same modules.
    ProductCatalog = Products,
    SalesReports = Sales,
    SalesTills = Pos,
    PurchaseDocuments = Purchases,
    Users = Cashiers,
    Settings = Administration
}
