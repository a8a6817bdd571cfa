using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using LandeVio.Domain.Customers;
using LandeVio.Domain.Finance;

namespace LandeVio.App.WinUI;

/// <summary>A customer of the customers list.</summary>
public sealed class CustomerRow
{
    public CustomerRow(Customer customer)
    {
        Customer = customer;
    }

    public Customer Customer { get; }
    public string Name => Customer.Name;
    public string DetailText => string.Join(" · ", new[] { Customer.Phone, Customer.Note }.Where(x => !string.IsNullOrWhiteSpace(x)));
    public string LoyaltyText => $"Баллы: {Customer.LoyaltyPoints}";
}

/// <summary>
/// A customer debt of the debts list. The debtor is the customer's name when the debt is linked to
/// a known customer, else the name written on the debt.
/// </summary>
public sealed class CustomerDebtRow
{
    public CustomerDebtRow(CustomerDebtAccount debt, string? customerName)
    {
        Debt = debt;
        DebtorText = string.IsNullOrWhiteSpace(customerName) ? debt.DebtorName : customerName;
    }

    public CustomerDebtAccount Debt { get; }
    public Guid Id => Debt.Id;
    public string DebtorText { get; }
    public string PhoneText => Debt.DebtorPhone ?? "без телефона";
    public string CreatedText => Debt.CreatedAtUtc.LocalDateTime.ToString("dd.MM.yyyy HH:mm");
    public string OriginalText => $"{Debt.OriginalAmount.Amount:0.00} {Debt.OriginalAmount.Currency}";
    public string PaidText => $"{Debt.PaidAmount.Amount:0.00} {Debt.PaidAmount.Currency}";
    public string RemainingText => $"{Debt.RemainingAmount.Amount:0.00} {Debt.RemainingAmount.Currency}";
    public string StatusText => Debt.RemainingAmount.Amount > 0 ? "Открыт" : "Погашен";
    public string DisplayText => $"{DebtorText} · остаток {RemainingText} · {CreatedText}";
}

/// <summary>A manual income or expense of the finance ledger; income shows green, the rest red.</summary>
public sealed class FinanceRow
{
    public FinanceRow(FinanceEntry entry)
    {
        Entry = entry;
    }

    public FinanceEntry Entry { get; }
    public string DateText => Entry.OccurredAtUtc.LocalDateTime.ToString("dd.MM.yyyy");
    public string KindText => Entry.Kind switch
    {
        FinanceEntryKind.Income => "Доход",
        FinanceEntryKind.Refund => "Возврат",
        _ => "Расход"
    };
    public string Category => Entry.Category;
    public string AmountText => $"{(Entry.Kind == FinanceEntryKind.Income ? "+" : "−")}{Entry.Amount.Amount:0.00} {Entry.Amount.Currency}";
    public Brush AmountBrush => new SolidColorBrush(Entry.Kind == FinanceEntryKind.Income ? ColorHelper.FromArgb(255, 22, 128, 61) : ColorHelper.FromArgb(255, 200, 50, 50));
}

/// <summary>What the store still owes a supplier for one purchase invoice.</summary>
public sealed class SupplierPayableRow
{
    public SupplierPayableRow(SupplierPayable payable, string supplierText, string invoiceText)
    {
        Payable = payable;
        SupplierText = supplierText;
        InvoiceText = invoiceText;
    }

    public SupplierPayable Payable { get; }
    public string SupplierText { get; }
    public string InvoiceText { get; }
    public string OriginalText => $"{Payable.OriginalAmount.Amount:0.00} {Payable.OriginalAmount.Currency}";
    public string PaidText => $"{Payable.PaidAmount.Amount:0.00} {Payable.PaidAmount.Currency}";
    public string RemainingText => $"{Payable.RemainingAmount.Amount:0.00} {Payable.RemainingAmount.Currency}";
    public string StatusText => Payable.RemainingAmount.Amount > 0 ? "К оплате" : "Оплачено";
    public string DisplayText => $"{SupplierText} · нак. {InvoiceText} · остаток {RemainingText}";
}

/// <summary>A customer the payment dialog offers for a debt; no id is the "no customer" row.</summary>
public sealed record CustomerPaymentChoice(Guid? CustomerId, string Label);
