using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using LandeVio.Application.Importing;
using LandeVio.Domain.Inventory;

namespace LandeVio.Tests.Importing;

public sealed class InventoryImportServiceTests
{
    private readonly InventoryImportService _service = new();

    private static MemoryStream Xlsx(params string[][] rows)
    {
        var stream = new MemoryStream();
        using (var document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
        {
            var workbook = document.AddWorkbookPart();
            workbook.Workbook = new Workbook();
            var sheet = workbook.AddNewPart<WorksheetPart>();
            sheet.Worksheet = new Worksheet(new SheetData(rows.Select(r => new Row(r.Select(v => decimal.TryParse(v, out _)
                ? new Cell { CellValue = new CellValue(v) }
                : new Cell { DataType = CellValues.InlineString, InlineString = new InlineString(new Text(v)) })))));
            workbook.Workbook.AppendChild(new Sheets(new Sheet { Id = workbook.GetIdOfPart(sheet), SheetId = 1, Name = "Склад" }));
        }

        stream.Position = 0;
        return stream;
    }

    private static MemoryStream Text(string text) => new(Encoding.UTF8.GetBytes(text));

    [Fact]
    public async Task ParseInventoryImportAsync_reads_an_xlsx_detects_columns_and_matches_the_catalog()
    {
        var milk = T.Product("Молоко 3.2% 1л", "4600000000017");
        var bread = T.Product("Хлеб белый");
        using var file = Xlsx(
            ["Остатки на 01.06.2025"],
            ["Наименование", "Штрихкод", "Цена", "Количество", "Срок годности"],
            ["Молоко", "4600000000017", "12,50", "24", "31.12.2025"],
            ["Хлеб белый", "", "4", "0", ""],
            ["Сыр", "", "abc", "", ""]);

        var result = await _service.ParseInventoryImportAsync(file, "stock.xlsx", [milk, bread], []);

        Assert.Equal(3, result.Rows.Count);
        var first = result.Rows[0];
        Assert.Equal((milk.Id, ImportMatchKind.Barcode, true), (first.MatchedProductId, first.MatchKind, first.IsReady));
        Assert.Equal((12.50m, 24m, new DateOnly(2025, 12, 31)), (first.SalePriceValue, first.QuantityValue, first.ExpirationValue));
        Assert.Equal((bread.Id, "Проверьте: количество"), (result.Rows[1].MatchedProductId, result.Rows[1].Status));
        Assert.Equal("Проверьте: цена POS", result.Rows[2].Status);
        var plan = _service.BuildImportCommitPlan(result.Rows);
        Assert.Equal((1, 2, 0, 1), (plan.ReadyRows, plan.InvalidRows, plan.NewProducts, plan.ExistingProducts));
    }

    [Fact]
    public async Task ParseSupplierInvoiceImportAsync_reads_a_lone_price_as_the_purchase_price()
    {
        using var file = Text("Товар;Цена;Кол-во;Срок\nПарацетамол 500 мг №10;15,5;3;05.2027\n");

        var row = Assert.Single((await _service.ParseSupplierInvoiceImportAsync(file, "invoice.csv", [], [])).Rows);

        Assert.Equal((null, 15.5m, 3m), (row.SalePriceValue, row.PurchasePriceValue, row.QuantityValue));
        Assert.Equal(("Упаковка №10", "10", new DateOnly(2027, 5, 31)), (row.Measurement, row.PackageCountText, row.ExpirationValue));
        Assert.Equal(ImportMatchKind.NewProduct, row.MatchKind);
    }

    [Fact]
    public async Task ParseSupplierInvoiceImportAsync_flattens_invoices_standing_side_by_side()
    {
        using var file = Text("Наименование;Кол-во;Цена;Наименование;Кол-во;Цена\nАспирин;1;10;Бинт стерильный;2;20\n");

        var result = await _service.ParseSupplierInvoiceImportAsync(file, "two.csv", [], []);

        Assert.Equal([("Аспирин", 1m, 10m), ("Бинт стерильный", 2m, 20m)],
            result.Rows.Select(r => (r.Name, r.QuantityValue!.Value, r.PurchasePriceValue!.Value)));
        var split = _service.PartitionSupplierImportRows(result.Rows);
        Assert.Equal((2, 2, 0), (split.Ready.Count, split.Warehouse.Count, split.NotReady.Count));
    }

    [Fact]
    public async Task An_xls_that_is_an_html_table_is_read_as_html()
    {
        using var file = Text("<html><table><tr><th>Наименование</th><th>Количество</th><th>Цена</th><th>Срок</th></tr>" +
                              "<tr><td>Кефир &amp; йогурт</td><td>5</td><td>8</td><td>2026-01-31</td></tr></table></html>");

        var row = Assert.Single((await _service.ParseInventoryImportAsync(file, "export.xls", [], [])).Rows);

        Assert.Equal(("Кефир & йогурт", 5m, 8m), (row.Name, row.QuantityValue!.Value, row.SalePriceValue!.Value));
    }

    [Fact]
    public async Task Other_file_types_are_refused()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.ParseInventoryImportAsync(Text("x"), "list.txt", [], []));
    }

    [Theory]
    [InlineData("Парацетамол 500 мг", "", ImportMatchKind.ExactName)]
    [InlineData("Парацетамоль 500 мг", "", ImportMatchKind.FuzzyName)]
    [InlineData("Парацетамол 250 мг", "", ImportMatchKind.NewProduct)]
    [InlineData("Что-то другое", "111", ImportMatchKind.Barcode)]
    [InlineData("Парацетамол 500 мг", "222", ImportMatchKind.NewProduct)]
    public void ParseWorkbook_matches_by_barcode_then_name_then_similar_name(string name, string barcode, ImportMatchKind expected)
    {
        var product = T.Product("Парацетамол 500 мг", "111");
        var sheet = new ImportSheet("Лист1", [["Наименование", "Штрихкод", "Количество", "Цена", "Срок годности"], [name, barcode, "1", "2"]]);

        var row = Assert.Single(_service.ParseWorkbook(new ImportWorkbook("a.xlsx", [sheet]), null, [product], []).Rows);

        Assert.Equal(expected, row.MatchKind);
        Assert.Equal(expected == ImportMatchKind.NewProduct ? null : product.Id, row.MatchedProductId);
    }

    [Fact]
    public void ParseWorkbook_without_a_name_column_gives_no_rows_and_a_warning()
    {
        var sheet = new ImportSheet("Лист1", [["1", "2"], ["3", "4"]]);

        var result = _service.ParseWorkbook(new ImportWorkbook("a.xlsx", [sheet]), null, [], []);

        Assert.Empty(result.Rows);
        Assert.Contains(result.Warnings, w => w.Message == "Не найдена колонка с названием товара.");
    }

    [Fact]
    public void An_edited_row_is_checked_again_and_keeps_a_manual_match()
    {
        var milk = T.Product("Молоко");
        var typo = new ImportReviewRow { SourceName = "a", Name = "Молоко", AmountText = "две", Status = "Проверьте: количество · поставщик: А" };
        var forced = new ImportReviewRow { Name = "Молоко", AmountText = "много", ForceCreateNewProduct = true };

        Assert.Equal("Проверьте: количество", InventoryImportService.DescribeNotReadyRows([typo, forced, typo]));
        typo.AmountText = "2";
        _service.RefreshRowStatuses([typo, forced], [milk]);

        Assert.Equal((true, milk.Id, 2m), (typo.IsReady, typo.MatchedProductId, typo.QuantityValue));
        Assert.Equal((false, (Guid?)null, "Проверьте: количество"), (forced.IsReady, forced.MatchedProductId, forced.Status));
        Assert.Equal((true, 30), (_service.TryParsePackageCount("Бинт №30", out var count), count));
        Assert.False(_service.HasPositiveQuantity(forced));
    }

    [Theory]
    [InlineData("1 200,50 сом", 1200.50)]
    [InlineData("1.234,56", 1234.56)]
    [InlineData("1,234.56", 1234.56)]
    [InlineData("1.234.567,8", 1234567.8)]
    [InlineData("12,5", 12.5)]
    [InlineData("сом", null)]
    public void TryParseImportDecimal_reads_local_number_forms(string text, double? expected)
    {
        Assert.Equal(expected is not null, _service.TryParseImportDecimal(text, out var value));
        Assert.Equal((decimal)(expected ?? 0), value);
    }

    [Theory]
    [InlineData("2030-05-31", "2030-05-31")]
    [InlineData("31.12.2025", "2025-12-31")]
    [InlineData("02.2028", "2028-02-29")]
    [InlineData("05/2029", "2029-05-31")]
    [InlineData("45658", "2025-01-01")]
    [InlineData("12.5", null)]
    [InlineData("1999-01-01", null)]
    public void TryParseImportDate_reads_dates_month_ends_and_serials_within_a_plausible_range(string text, string? expected)
    {
        Assert.Equal(expected is not null, _service.TryParseImportDate(text, out var date));
        if (expected is not null) Assert.Equal(DateOnly.Parse(expected), date);
    }

    [Fact]
    public void ImportProductResolutionIndex_prefers_barcode_then_name_and_never_merges_other_barcodes()
    {
        var kefir = T.Product("Кефир 1%", "111");
        var cream = T.Product("Сметана 20%");
        var index = new ImportProductResolutionIndex([kefir, cream]);

        Assert.Same(kefir, index.TryFind("что угодно", null, "111"));
        Assert.Same(cream, index.TryFind("сметана 20 %", null, "999"));
        Assert.Null(index.TryFind("Кефир 1%", null, "222"));
        var newer = T.Product("Сметана 20%", "333");
        index.Register(newer);
        Assert.Same(newer, index.TryFind("Сметана 20%", null, null));
        Assert.Null(index.Resolve(new ImportReviewRow { Name = "Кефир 1%", ForceCreateNewProduct = true }, _ => kefir));
        Assert.Same(cream, index.Resolve(new ImportReviewRow { Name = "x", MatchedProductId = cream.Id }, _ => cream));
    }
}
