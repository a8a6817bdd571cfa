namespace LandeVio.Domain.Finance;

/// <summary>A refund is money paid back to a customer and counts as an expense.</summary>
public enum FinanceEntryKind { Income, Expense, Refund }

/// <summary>A manual income or expense of the store, outside sales.</summary>
public sealed record FinanceEntry(
    Guid Id,
    Guid StoreId,
    FinanceEntryKind Kind,
    string Category,
    Money Amount,
    string? Note,
    DateTimeOffset OccurredAtUtc,
    Guid? UserId);

/// <summary>Period totals: sales revenue and their cost of goods, then manual income and expense.</summary>
public sealed record FinanceSummary(Money Revenue, Money Cogs, Money Income, Money Expense);
