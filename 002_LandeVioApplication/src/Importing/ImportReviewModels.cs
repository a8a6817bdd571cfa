/*
 * Declares records for a parsed import workbook with its sheets, and for warnings tagged with
 * their source.
 */
using System.IO.Compression;
using System.Security;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using ExcelDataReader;
using LandeVio.Domain.Inventory;

namespace LandeVio.Application.Importing;

public sealed record ImportWorkbook(string FileName, IReadOnlyList<ImportSheet> Sheets);

public sealed record ImportWarning(string Source, string Message);
