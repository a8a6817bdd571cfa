/*
 * Holds one sale line: product, unit, price, base quantity and kind.
 */
namespace LandeVio.App.WinUI;

internal sealed record PhoneSaleLineDto(
    Guid ProductId,
    string ProductName,
    string UnitName,
    decimal Quantity,
    decimal UnitPrice,
    decimal QuantityBase,
    string Kind);
