using System.IO.Compression;
using System.Security;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using ExcelDataReader;
using LandeVio.Domain.Inventory;

namespace LandeVio.Application.Importing;

/// <summary>
/// Rows may be shorter or longer than Headers and cells may be null.
/// </summary>
public sealed record ImportSheet(string Name, IReadOnlyList<string> Headers, IReadOnlyList<IReadOnlyList<string?>> Rows);

public sealed record ImportWorkbook(string FileName, IReadOnlyList<ImportSheet> Sheets);

public sealed record ImportWarning(string Source, string Message);
