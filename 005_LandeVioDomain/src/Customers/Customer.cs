namespace LandeVio.Domain.Customers;

public sealed record Customer(
    Guid Id,
    Guid StoreId,
    string Name,
    string? Phone,
    string? Note,
    int LoyaltyPoints,
    DateTimeOffset CreatedAtUtc)
{
    /// <summary>A customer needs a name.</summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Name))
            throw new LandeVioDomainException("Укажите имя клиента.");
    }
}
