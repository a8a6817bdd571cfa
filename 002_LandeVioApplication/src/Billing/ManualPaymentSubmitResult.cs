/*
 * Pairs a submitted manual payment request with a message for the caller.
 */
namespace LandeVio.Application.Billing;

public sealed record ManualPaymentSubmitResult(
    ManualPaymentRequestDto Request,
    string Message);
