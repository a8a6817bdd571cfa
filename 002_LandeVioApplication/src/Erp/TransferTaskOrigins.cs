/*
 * String constants naming where a transfer task came from, either management or warehouse.
 */
namespace LandeVio.Application.Erp;

public static class TransferTaskOrigins
{
    public const string Management = "management";
    public const string Warehouse = "warehouse";
}
