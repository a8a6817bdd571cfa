/*
 * Defines the request and response shapes for opening, closing and listing cash shifts, along with
 * the arithmetic that reconciles a drawer. Sale rows go through ClassifySales to get cash sales
 * and cash refunds. Those totals, with start cash and cash expenses, feed ExpectedCash. The
 * counted end cash minus that result gives Variance.
 */
using LandeVio.Domain;

namespace LandeVio.Application.Sessions;

public sealed record OpenCashShiftRequest(Guid StoreId, decimal StartCash);

public sealed record CloseCashShiftRequest(decimal EndCash);

public sealed record CashShiftBreakdownDto(decimal CashSales, decimal CashRefunds, decimal CashExpenses);

public sealed record CashShiftDto(
    Guid Id,
    Guid StoreId,
    string StoreName,
    Guid UserId,
    string UserName,
    DateTimeOffset OpenedAtUtc,
    DateTimeOffset? ClosedAtUtc,
    decimal StartCash,
    decimal? EndCash,
    decimal? ExpectedCash,
    decimal? Variance,
    string Currency,
    CashShiftBreakdownDto? Breakdown = null);

public sealed record CashShiftListResponse(IReadOnlyList<CashShiftDto> Shifts);

/// <summary>
/// Pure rules for the cash shift reconciliation.
/// Each Sale/Refund/Expense row is classified by its <c>PaymentMethod</c> text.
/// </summary>
public static class CashShiftPolicy
{
    public static bool IsCashMethod(string? paymentMethod)
    {
        var normalized = paymentMethod?.Trim();
        // After trimming, a missing or blank method counts as cash, as do the two literal cash
        // labels in any letter case.
        return string.IsNullOrEmpty(normalized)
            || normalized.Equals("Cash", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("Наличные", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsRefundMethod(string? paymentMethod) =>
        string.Equals(paymentMethod?.Trim(), "Refund", StringComparison.OrdinalIgnoreCase);

    // Cashless refunds return off-drawer funds; they must not reduce the expected drawer cash.
    public static (decimal CashSales, decimal CashRefunds) ClassifySales(IEnumerable<(string Method, decimal Amount)> sales)
    {
        var cashSales = 0m;
        var cashRefunds = 0m;

        foreach (var sale in sales)
        {
            // Zero amounts and positive non-cash rows fall through both branches and are ignored.
            if (sale.Amount > 0 && IsCashMethod(sale.Method))
            {
                cashSales += sale.Amount;
            }
            else if (sale.Amount < 0)
            {
                // Example: rows (Cash, 50), (Card, 30), (Refund, -20), (Card, -10) give cash sales
                // 50 and cash refunds 20; the card refund is dropped.
                if (IsCashMethod(sale.Method) || IsRefundMethod(sale.Method))
                {
                    cashRefunds += -sale.Amount;
                }
            }
        }

        return (decimal.Round(cashSales, 2), decimal.Round(cashRefunds, 2));
    }

    /// <summary>
    /// With start cash 100 and cash expenses 5, that example gives 100 + 50 - 20 - 5 = 125.
    /// </summary>
    public static decimal ExpectedCash(decimal startCash, decimal cashSales, decimal cashRefunds, decimal cashExpenses) =>
        decimal.Round(startCash + cashSales - cashRefunds - cashExpenses, 2);

    /// <summary>
    /// A negative result means the counted drawer holds less than expected: counting 120 against
    /// 125 gives -5.
    /// </summary>
    public static decimal Variance(decimal endCash, decimal expectedCash) =>
        decimal.Round(endCash - expectedCash, 2);
}
