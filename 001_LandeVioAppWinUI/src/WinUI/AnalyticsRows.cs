namespace LandeVio.App.WinUI;

/// <summary>A headline card of the analytics page.</summary>
public sealed record AnalyticsCardRow(string Title, string Value, string Detail);

/// <summary>A bar of a chart: Percent (0–100) is the bar length relative to the largest value.</summary>
public sealed record MetricBarRow(string Label, string ValueText, double Percent, string DetailText);

/// <summary>Sales of one product: quantity sold, revenue and estimated profit.</summary>
public sealed record ProductSalesMetric(string Name, decimal Quantity, decimal Revenue, decimal Profit)
{
    public ProductSalesMetric(string name, Guid productId, decimal quantity, decimal revenue, decimal profit)
        : this(name, quantity, revenue, profit) => ProductId = productId;

    public Guid ProductId { get; init; }
}

/// <summary>Sales of the products one supplier delivers: quantity, revenue and estimated profit.</summary>
public sealed record SupplierSalesMetric(string Name, decimal Quantity, decimal Revenue, decimal Profit);

/// <summary>Sales of one month: revenue, estimated profit and the number of receipts.</summary>
public sealed record MonthlySalesMetric(string Label, decimal Revenue, decimal Profit, int ReceiptCount);

/// <summary>One line of an exported report; Metric is the same value as Label.</summary>
public sealed record ReportExportRow(string Section, string Label, string Value, string Detail)
{
    public string Metric => Label;
}
