/*
 * Carries a new order status and an optional decline reason.
 */
namespace LandeVio.Application.Mobi;

public sealed record OnlineOrderStatusUpdateRequest(string Status, string? DeclineReason);
