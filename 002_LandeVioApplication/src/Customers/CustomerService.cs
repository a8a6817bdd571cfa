/*
 * Builds new customers, validating each before return, and filters customer lists by a
 * case-insensitive substring match on name or phone.
 */
using LandeVio.Domain.Customers;

namespace LandeVio.Application.Customers;

/// <summary>Application-layer logic for customers (create + search filter). Pure.</summary>
public static class CustomerService
{
    public static Customer CreateNew(Guid storeId, string name, string? phone, string? note, DateTimeOffset nowUtc)
    {
        // Gets a fresh random id; whitespace-only phone or note becomes null, and a null name
        // becomes empty before Validate runs.
        var customer = new Customer(Guid.NewGuid(), storeId, name?.Trim() ?? string.Empty, Normalize(phone), Normalize(note), 0, nowUtc);
        customer.Validate();
        return customer;
    }

    public static IReadOnlyList<Customer> Search(IEnumerable<Customer> customers, string? query)
    {
        // A null or blank query returns every customer unfiltered.
        if (string.IsNullOrWhiteSpace(query))
            return customers.ToList();
        var needle = query.Trim().ToLowerInvariant();
        // A query of " 555 " becomes "555" and matches the phone "555-1234"; customers with a null
        // phone are matched by name only.
        return customers.Where(c =>
                c.Name.ToLowerInvariant().Contains(needle) ||
                (c.Phone is not null && c.Phone.ToLowerInvariant().Contains(needle))).ToList();
    }

    private static string? Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
