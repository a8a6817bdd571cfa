namespace LandeVio.Application.Importing;

/// <summary>
/// How an imported row was linked to an existing product, or NewProduct when nothing matched;
/// Manual when the user picked the product.
/// </summary>
public enum ImportMatchKind
{
    NewProduct,
    Barcode,
    ExactName,
    FuzzyName,
    Manual
}
