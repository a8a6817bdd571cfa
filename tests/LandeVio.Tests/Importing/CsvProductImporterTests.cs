using LandeVio.Application.Importing;
using LandeVio.Domain;

namespace LandeVio.Tests.Importing;

public sealed class CsvProductImporterTests
{
    private const string Header = "product_code,name_ru,barcode,base_unit,unit,factor_to_base,price,supplier,batch_number,expiration_date,opening_quantity_base,unit_cost";

    [Fact]
    public void Import_builds_products_units_suppliers_and_lots()
    {
        var csv = Header + "\n" +
                  "M1,\"Молоко, 1л\",460,Piece,Piece,1,12.5,Ориён,B1,2025-12-31,24,9\n" +
                  "\n" +
                  ",,,,,,,,,,,\n" +
                  "M1,другое,,piece,Box,12,140,ориён,,,12,7\n";

        var result = new CsvProductImporter().Import(T.Store, csv);

        var product = Assert.Single(result.Products);
        Assert.Equal(("Молоко, 1л", "460", 12.5m), (product.NameRu, product.Barcode, product.BasePrice.Amount));
        Assert.Equal([(UnitKind.Piece, 1m), (UnitKind.Box, 12m)], product.Units.Select(u => (u.Unit, u.FactorToBase)));
        Assert.Single(result.Suppliers);
        Assert.All(result.Lots, l => Assert.Equal(product.Id, l.ProductId));
        Assert.Equal([(24m, 9m, (DateOnly?)new DateOnly(2025, 12, 31), "B1"), (12m, 7m, null, null)],
            result.Lots.Select(l => (l.QuantityBase, l.UnitCost.Amount, l.ExpirationDate, l.BatchNumber)));
        Assert.Equal("Line 4: empty product_code skipped.", Assert.Single(result.Warnings));
    }

    [Theory]
    [InlineData("", "CSV file is empty.")]
    [InlineData("product_code,name_ru\nM1,x", "CSV header 'barcode' is required.")]
    [InlineData("M1,x,,Piece,Piece,1,abc,S,,,1", "Line 2: 'price' must be a decimal number.")]
    [InlineData("M1,x,,Barrel,Piece,1,1,S,,,1", "Line 2: 'base_unit' has invalid value 'Barrel'.")]
    public void Import_refuses_bad_files_with_the_line_at_fault(string body, string message)
    {
        var csv = body.StartsWith("M1") ? Header + "\n" + body : body;

        Assert.Equal(message, Assert.Throws<LandeVioDomainException>(() => new CsvProductImporter().Import(T.Store, csv)).Message);
    }
}
