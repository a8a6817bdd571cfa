/*
 * Request and result types for accepting or rejecting a distribution order.
 */
namespace LandeVio.Application.Suppliers;

public sealed record ResolveDistributionOrderRequest(bool Accept);

public sealed record DistributionResolveResult(DistributionResolveOutcome Outcome, DistributionOrderDto? Order);
