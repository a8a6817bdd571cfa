/*
 * Immutable records that carry data in and out: a consumer profile, register and login inputs, a
 * token paired with a profile, profile change fields, and per-store settings. They hold no logic
 * and compare by value.
 */
namespace LandeVio.Application.Mobi;

/// <summary>
/// Latitude and Longitude are nullable separately, so nothing here keeps them both set or both
/// empty.
/// </summary>
public sealed record ConsumerProfileDto(
    Guid Id,
    string Phone,
    string? ContactName,
    string? Address,
    string? Comment,
    double? Latitude,
    double? Longitude,
    string? LocationLabel);

public sealed record MobiRegisterRequest(string Phone, string Password, string? ContactName);

public sealed record MobiLoginRequest(string Phone, string Password);

public sealed record MobiAuthResult(string AccessToken, ConsumerProfileDto Profile);

public sealed record MobiProfileUpdateRequest(
    string? ContactName,
    string? Address,
    string? Comment,
    double? Latitude,
    double? Longitude,
    string? LocationLabel);

public sealed record StoreOnlineOrdersSettingsDto(
    Guid StoreId,
    string StoreName,
    bool AcceptsOnlineOrders,
    double? Latitude,
    double? Longitude,
    string? Address,
    string? Phone);
