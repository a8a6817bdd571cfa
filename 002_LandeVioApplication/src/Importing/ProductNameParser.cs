/*
 * Immutable records that carry an inventory import from raw sheet rows, through a detected column
 * map and parsed review rows with warnings, to a commit plan that counts ready, invalid, new and
 * existing rows.
 */
namespace LandeVio.Application.Importing;

public sealed record ImportSheet(string Name, IReadOnlyList<IReadOnlyList<string>> Rows);

public sealed record ImportColumnChoice(int Index, string Header, string Preview);

public sealed record DetectedColumnMap(
    string SourceName,
    IReadOnlyList<ImportColumnChoice> Choices,
    IReadOnlyDictionary<ImportColumnRole, int?> Columns,
    int FirstDataRow,
    decimal Confidence,
    bool RequiresMapping)
{
    /// <summary>
    /// Gives null both when the role has no entry and when its entry holds null, so callers cannot
    /// tell an absent role from an unmapped one.
    /// </summary>
    public int? Column(ImportColumnRole role) => Columns.TryGetValue(role, out var value) ? value : null;
}

public sealed record InventoryImportParseResult(
    ImportWorkbook Workbook,
    DetectedColumnMap DetectedMap,
    IReadOnlyList<ImportReviewRow> Rows,
    IReadOnlyList<ImportWarning> Warnings);

public sealed record ParsedProductNameParts(
    string CleanName,
    string Characteristics,
    int? PackageCount,
    string SuggestedMeasurement,
    string FullName);

public sealed record ImportCommitPlan(
    IReadOnlyList<ImportReviewRow> Rows,
    int ReadyRows,
    int InvalidRows,
    int NewProducts,
    int ExistingProducts);
