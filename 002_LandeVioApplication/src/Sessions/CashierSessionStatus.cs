/*
 * Lifecycle states of a cashier session, including a pending close and a failed close.
 */
using LandeVio.Domain.Sales;

namespace LandeVio.Application.Sessions;

public enum CashierSessionStatus
{
    Active,
    PendingClose,
    Closed,
    FailedClose
}
