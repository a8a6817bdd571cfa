namespace LandeVio.Application.Suppliers;

/// <summary>A country that marketplace suppliers come from.</summary>
public sealed record SupplierCountryDto(string Country);
