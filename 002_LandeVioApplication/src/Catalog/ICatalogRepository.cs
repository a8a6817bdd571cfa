namespace LandeVio.Application.Catalog;

/// <summary>Строка импорта для заполнения каталога.</summary>
public sealed record CatalogSeedItem(string Name, decimal Price, int Pack, string Manufacturer);

/// <summary>
/// Запись поискового каталога: то, что возвращает публичный поиск.
/// </summary>
public sealed record CatalogSearchItemDto(
    Guid Id,
    string Name,
    decimal ReferencePrice,
    int PackSize,
    string Manufacturer);

/// <summary>
/// Предложение поставщика по пополнению каталога.
/// </summary>
public sealed record CatalogSubmitRequest(
    string Name,
    decimal ReferencePrice,
    int PackSize,
    string Manufacturer);

/// <summary>
/// Результат предложения. Entry – запись каталога, к которой относится результат.
/// WasCreated – предложение создало новую запись.
/// </summary>
public sealed record CatalogSubmitResult(CatalogSearchItemDto Entry, bool WasCreated);

/// <summary>
/// Запрос администратора на создание или обновление записи каталога.
/// </summary>
public sealed record AdminCatalogUpsertRequest(
    string Name,
    decimal ReferencePrice,
    int PackSize,
    string Manufacturer);
