/*
 * Carries one transfer-task line: requested base quantity plus an optional picked quantity.
 */
namespace LandeVio.Application.Erp;

using LandeVio.Domain;

public sealed record TransferTaskLineDto(
    Guid Id, Guid ProductId, string ProductName, decimal QuantityBase, decimal? PickedQuantityBase);
