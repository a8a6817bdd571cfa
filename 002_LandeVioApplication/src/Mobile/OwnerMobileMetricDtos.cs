namespace LandeVio.Application.Mobile;

public sealed record OwnerMobileMetricDto(decimal Revenue, int ReceiptCount, decimal AverageReceipt, string Currency);

public sealed record OwnerMobileTrendPointDto(DateOnly Day, decimal Revenue, int ReceiptCount);

public sealed record OwnerMobileTopProductDto(Guid ProductId, string ProductName, decimal QuantityBase, decimal Revenue);

public sealed record OwnerMobileCashierSalesDto(Guid CashierId, string CashierName, decimal Revenue, int ReceiptCount);
