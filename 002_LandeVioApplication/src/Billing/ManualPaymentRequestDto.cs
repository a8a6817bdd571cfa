/*
 * Carries one manual payment request: Business and plan, payer details, amount and review status.
 */
using LandeVio.Domain.Billing;

namespace LandeVio.Application.Billing;

/// <summary>
/// Only AdminNote and ReviewedAtUtc may be null.
/// </summary>
public sealed record ManualPaymentRequestDto(
    Guid Id,
    Guid BusinessId,
    Guid PlanId,
    string PlanCode,
    string BusinessName,
    string OwnerEmail,
    decimal Amount,
    string Currency,
    string PayerName,
    string PayerPhone,
    string ReferenceNote,
    ManualPaymentRequestStatus Status,
    string? AdminNote,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? ReviewedAtUtc);
