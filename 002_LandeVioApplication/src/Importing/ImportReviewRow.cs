/*
 * Holds one source row while an import is reviewed. Raw text fields sit beside nullable parsed
 * values. The row also carries the result of matching against existing products, supplier and
 * commit flags, a status and a one-line summary. All members are settable, so other code fills the
 * row in and can change it later.
 */
namespace LandeVio.Application.Importing;

public sealed class ImportReviewRow
{
    public string SourceName { get; set; } = string.Empty;
    public int SourceRow { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Barcode { get; set; } = string.Empty;
    public string Measurement { get; set; } = "Штука";
    public string SalePriceText { get; set; } = string.Empty;
    /// <summary>
    /// A null value leaves the sale price unparsed here, while SalePriceText still keeps what the
    /// source held.
    /// </summary>
    public decimal? SalePriceValue { get; set; }
    public string PurchasePriceText { get; set; } = string.Empty;
    public decimal? PurchasePriceValue { get; set; }
    public string ExpirationText { get; set; } = string.Empty;
    public DateOnly? ExpirationValue { get; set; }
    public string AmountText { get; set; } = string.Empty;
    public decimal? QuantityValue { get; set; }
    public string SupplierName { get; set; } = "Excel импорт";
    public string BatchNumber { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Characteristics { get; set; } = string.Empty;
    public string PackageCountText { get; set; } = string.Empty;
    /// <summary>
    /// A null value means no existing product is linked, and MatchText starts at the new-product
    /// label to agree with that.
    /// </summary>
    public Guid? MatchedProductId { get; set; }
    public ImportMatchKind MatchKind { get; set; }
    public string MatchText { get; set; } = "Новый товар";
    public bool ForceCreateNewProduct { get; set; }
    public bool IsLinkedToSelectedSupplier { get; set; }
    public bool ShouldAddToSupplierCatalog { get; set; }
    public bool CanCommitAsIncomingSupply { get; set; }
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// IsReady and SelectedForImport are separate flags, and nothing in this class keeps them in
    /// line.
    /// </summary>
    public bool IsReady { get; set; }
    /// <summary>Rows are imported unless the user leaves them out.</summary>
    public bool SelectedForImport { get; set; } = true;

    /// <summary>
    /// The summary is built again on each read, from the text fields rather than the parsed ones.
    /// For example, SourceName "a.xlsx" with SourceRow 5 shows as "a.xlsx:5".
    /// </summary>
    public string DisplayText =>
        $"{Status} · {SourceName}:{SourceRow} · {MatchText} · {Name} · {AmountText} · POS {SalePriceText} · закуп {PurchasePriceText} · срок {ExpirationText}";
}
