namespace LandeVio.Domain;

/// <summary>
/// Amount with its currency. A value type: equal amount and currency are the same money, and
/// arithmetic refuses to mix currencies.
/// </summary>
public readonly record struct Money(decimal Amount, string Currency)
{
    public static Money Somoni(decimal amount) => new(amount, "TJS");

    public static Money Zero(string currency) => new(0m, currency);

    public Money Add(Money other) => new(Amount + Same(other).Amount, Currency);

    public Money Subtract(Money other) => new(Amount - Same(other).Amount, Currency);

    public Money Multiply(decimal factor) => new(Amount * factor, Currency);

    public static Money operator +(Money left, Money right) => left.Add(right);

    public static Money operator -(Money left, Money right) => left.Subtract(right);

    public static Money operator *(Money money, decimal factor) => money.Multiply(factor);

    private Money Same(Money other) =>
        string.Equals(Currency, other.Currency, StringComparison.OrdinalIgnoreCase)
            ? other
            : throw new LandeVioDomainException($"Currency mismatch: {Currency} and {other.Currency}.");

    public override string ToString() => $"{Amount:0.00} {Currency}";
}
