namespace LandeVio.Domain.Reports;

/// <summary>Оценка потерь по просроченным партиям (вспомогательная строка).</summary>
public sealed record ExpiredGoodsLossReport(
    Guid ProductId,
    string ProductNameRu,
    string BatchNumber,
    DateOnly ExpirationDate,
    Money EstimatedLoss);
