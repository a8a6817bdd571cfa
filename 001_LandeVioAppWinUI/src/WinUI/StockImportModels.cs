namespace LandeVio.App.WinUI;

/// <summary>What a stock import wrote: products, suppliers and lots touched, rows skipped.</summary>
public sealed record FlexibleImportCommitResult(
    int ProductsTouched,
    int SuppliersTouched,
    int LotsAdded,
    int SkippedRows,
    int UpdatedProducts,
    int CreatedProducts);

/// <summary>What a supplier price-list import wrote.</summary>
public sealed record SupplierCatalogImportCommitResult(int ProductsTouched, int SupplierItemsTouched, int SkippedRows);

/// <summary>What a supplier invoice import wrote; InvoiceLines is the number of invoice lines booked.</summary>
public sealed record SupplierInvoiceImportCommitResult(
    int ProductsTouched,
    int InvoicesCreated,
    int SupplierItemsTouched,
    int LotsAdded,
    int SkippedRows)
{
    public int InvoiceLines { get; init; }
}

/// <summary>A spreadsheet column offered for a field; no index means "do not import".</summary>
public sealed record ImportColumnOption(int? ColumnIndex, string Label);

/// <summary>An existing product offered as an import row's match; no id means "create new".</summary>
public sealed record ProductMatchChoice(Guid? ProductId, string Label);
