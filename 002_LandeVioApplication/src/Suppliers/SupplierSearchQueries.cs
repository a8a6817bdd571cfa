namespace LandeVio.Application.Suppliers;

/// <summary>Asks for the countries that marketplace suppliers come from; it has no filters.</summary>
public sealed record SupplierCountriesQuery;

/// <summary>Marketplace supplier search; a null or empty filter matches every supplier.</summary>
public sealed record SupplierSearchQuery(string? Search = null, string? City = null, string? Country = null);
