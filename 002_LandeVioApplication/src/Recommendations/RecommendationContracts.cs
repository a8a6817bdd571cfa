using System;

namespace LandeVio.Application.Recommendations;

/// <summary>
/// Ürünlerin son kullanma tarihine yaklaşanları raporlamak için kullanılan kayıt.
/// </summary>
public sealed record NearExpiryItem(
    Guid ProductId, 
    string Name, 
    string BatchNumber, 
    DateOnly ExpirationDate, 
    double QuantityBase, 
    double UnitCost);

/// <summary>
/// Belirli bir süre boyunca satılmayan ve stokta bekleyen (ölü stok) ürünlerin kaydı.
/// </summary>
public sealed record DeadStockItem(
    Guid ProductId, 
    string Name, 
    double QuantityBase, 
    double StockValue, 
    int DaysSinceLastSale);

/// <summary>
/// Kasiyer bazlı satış dağılımlarını tutan kayıt.
/// </summary>
public sealed record CashierBasket(
    Guid CashierId, 
    string Name, 
    int ReceiptCount, 
    double AverageBasket);

/// <summary>
/// Tedarikçiler arası fiyat kıyaslamasını tutan kayıt.
/// </summary>
public sealed record SupplierPriceDelta(
    Guid ProductId, 
    string ProductName, 
    double CurrentPrice, 
    double CheapestPrice, 
    string CheapestSupplierName, 
    double AnnualUnitsBase);

/// <summary>
/// Gün bazlı satış (revenue) yoğunluğunu tutan kayıt.
/// </summary>
public sealed record WeekdayRevenue(
    int DayOfWeek, 
    double Revenue, 
    int ReceiptCount);

/// <summary>
/// Gecikmiş veresiye borçlarının özetini tutan kayıt.
/// </summary>
public sealed record OverdueDebt(
    Guid Id, 
    string DebtorName, 
    double RemainingAmount, 
    int DaysOverdue);
