/*
 * Immutable records carry promo validation, checkout and manual payment data into and out of the
 * billing code; they only hold values and check nothing themselves.
 */
namespace LandeVio.Application.Billing;

public sealed record ValidatePromoRequest(
    Guid BusinessId,
    string Code);

public sealed record PromoValidationResult(
    bool IsValid,
    string Message,
    PromoCodeDto? PromoCode);

/// <summary>
/// When callers omit them, the device fields default to empty strings and AddStoreSlots defaults to
/// zero.
/// </summary>
public sealed record CheckoutRequest(
    Guid BusinessId,
    Guid PlanId,
    string? PromoCode,
    string SuccessUrl,
    string CancelUrl,
    string DeviceId = "",
    string DeviceName = "",
    string Fingerprint = "",
    int AddStoreSlots = 0);

public sealed record CheckoutResult(
    bool RequiresPayment,
    string? CheckoutUrl,
    LicenseResponse? License,
    string Message);

/// <summary>
/// AddStoreSlots likewise defaults to zero when omitted.
/// </summary>
public sealed record CreateManualPaymentRequest(
    Guid BusinessId,
    Guid PlanId,
    string PayerName,
    string PayerPhone,
    string ReferenceNote,
    int AddStoreSlots = 0);
