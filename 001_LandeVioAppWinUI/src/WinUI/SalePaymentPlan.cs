using System.Globalization;
using LandeVio.Domain;

namespace LandeVio.App.WinUI;

/// <summary>
/// How a receipt is paid: PaidNow is taken at the till, RemainingDebt is written as the debtor's
/// debt. A fully paid receipt has no debtor.
/// </summary>
public sealed record SalePaymentPlan(Money PaidNow, Money RemainingDebt, Guid? CustomerId, string DebtorName, string? DebtorPhone)
{
    public static SalePaymentPlan Paid(Money total) => new(total, Money.Zero(total.Currency), null, string.Empty, null);

    /// <summary>
    /// Builds the plan for the payment dialog's mode: 0 pays in full, 1 puts the whole receipt on
    /// credit, 2 pays part now (more than zero, less than the total) and owes the rest. Credit needs
    /// the debtor's name or phone; the name falls back to the phone. Amounts are in TJS, rounded to
    /// cents, and "12,5" reads as 12.5.
    /// </summary>
    public static bool TryCreate(decimal totalDue, int mode, string paidText, Guid? customerId, string debtorName, string debtorPhone, out SalePaymentPlan? plan, out string? error)
    {
        plan = null;
        var total = decimal.Round(totalDue, 2);
        if (mode == 0)
        {
            plan = Paid(Money.Somoni(total));
            error = null;
            return true;
        }

        var name = debtorName?.Trim() ?? string.Empty;
        var phone = string.IsNullOrWhiteSpace(debtorPhone) ? null : debtorPhone.Trim();
        decimal paid = 0m;
        error = mode is not (1 or 2) ? "Неизвестный тип оплаты."
            : total <= 0 ? "В долг нечего записывать: сумма чека нулевая."
            : name.Length == 0 && phone is null ? "Для долга укажите имя или телефон должника."
            : mode == 2 && !decimal.TryParse(paidText?.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out paid) ? "Сумма оплаты не распознана."
            : mode == 2 && (paid <= 0 || decimal.Round(paid, 2) >= total) ? "При частичной оплате внесите больше нуля и меньше суммы чека."
            : null;
        if (error is not null)
        {
            return false;
        }

        paid = decimal.Round(paid, 2);
        plan = new SalePaymentPlan(Money.Somoni(paid), Money.Somoni(total - paid), customerId, name.Length > 0 ? name : phone!, phone);
        return true;
    }
}
