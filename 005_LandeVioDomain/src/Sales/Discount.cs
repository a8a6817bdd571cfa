namespace LandeVio.Domain.Sales;

/// <summary>A discount on the whole receipt in money, with the reason and who gave it.</summary>
public sealed record Discount(decimal Amount, string Reason, Guid UserId);
