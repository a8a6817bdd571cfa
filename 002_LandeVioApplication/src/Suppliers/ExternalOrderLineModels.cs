namespace LandeVio.Application.Suppliers;

public sealed record ExternalOrderLineRequest(string ProductName, decimal QuantityBase, decimal UnitPrice);

public sealed record ExternalOrderLineDto(string ProductName, decimal QuantityBase, decimal UnitPrice);
