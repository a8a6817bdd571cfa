namespace LandeVio.Domain.Inventory;

public sealed record Supplier(
    Guid Id,
    Guid StoreId,
    string Name,
    string? Phone = null,
    string? ContactPerson = null)
{
    public string? Note { get; init; }
}
