/*
 * Immutable records for an admin catalog listing: one page of items plus Total, Page and PageSize.
 * Each item carries nullable submitter and review fields.
 */
namespace LandeVio.Application.Catalog;

public sealed record AdminCatalogItemDto(
    Guid Id,
    string Name,
    decimal ReferencePrice,
    int PackSize,
    string Manufacturer,
    string Status,
    string Source,
    Guid? SubmittedByBusiness,
    Guid? SubmittedByStore,
    string SubmittedByName,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ReviewedAt,
    string ReviewedBy);

public sealed record AdminCatalogListDto(
    IReadOnlyList<AdminCatalogItemDto> Items,
    int Total,
    int Page,
    int PageSize);
