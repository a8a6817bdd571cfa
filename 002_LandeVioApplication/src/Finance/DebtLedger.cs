/*
 * Pure debt arithmetic. It applies a payment to a debt, rejecting non-positive payments and
 * overpayments with a domain exception. It also recognises debt sales from a payment method of
 * "Debt" or "Debt:name", and that decides whether a sale's paid amount is kept or coerced.
 */
using LandeVio.Domain;

namespace LandeVio.Application.Finance;

public static class DebtLedger
{
    public static (decimal NewPaid, decimal NewDueAmount, DateTimeOffset? SettledAtUtc) ApplyPayment(
        decimal originalAmount,
        decimal alreadyPaid,
        decimal payment,
        DateTimeOffset nowUtc)
    {
        if (payment <= 0)
            throw new LandeVioDomainException("Сумма оплаты должна быть больше нуля.");

        var remaining = originalAmount - alreadyPaid;
        // Example: original 100, already paid 40, payment 60 gives remaining 60, so the payment is
        // allowed; newPaid is 100, due is 0, and settlement is stamped with nowUtc. A payment of
        // 61 throws.
        if (payment > remaining)
            throw new LandeVioDomainException("Сумма оплаты больше остатка долга.");

        var newPaid = alreadyPaid + payment;
        var due = originalAmount - newPaid;
        return (newPaid, due, due <= 0 ? nowUtc : null);
    }

    public static string? ParseDebtorFromPaymentMethod(string? paymentMethod)
    {
        if (string.IsNullOrWhiteSpace(paymentMethod))
            return null;
        var trimmed = paymentMethod.Trim();
        if (trimmed.Equals("Debt", StringComparison.OrdinalIgnoreCase))
            return "Без имени";
        if (trimmed.StartsWith("Debt:", StringComparison.OrdinalIgnoreCase))
        {
            // "Debt:" followed only by spaces falls back to the same placeholder name as a bare
            // "Debt".
            var name = trimmed["Debt:".Length..].Trim();
            return name.Length > 0 ? name : "Без имени";
        }
        return null;
    }

    /// <summary>
    /// Debt sales keep the paid amount as given, even 0. Any other sale with paid ≤ 0 is treated as
    /// paid in full at total.
    /// </summary>
    public static decimal CoercePaidAmount(decimal paid, decimal total, string? paymentMethod)
        => ParseDebtorFromPaymentMethod(paymentMethod) is not null
            ? paid
            : paid <= 0 ? total : paid;
}
