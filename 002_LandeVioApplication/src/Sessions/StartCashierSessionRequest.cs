/*
 * Carries the store, session and device identifiers for starting a cashier session.
 */
namespace LandeVio.Application.Sessions;

public sealed record StartCashierSessionRequest(
    Guid StoreId,
    Guid SessionId,
    string DeviceId,
    string DeviceName);
