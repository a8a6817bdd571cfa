/*
 * Records for mobile sign-in: the request carries credentials, device details, an optional store
 * and mode, and the result returns the token, business, store, user, role, mode and a
 * reference-data snapshot.
 */
using System;
using System.Collections.Generic;
using LandeVio.Application.Billing;
using LandeVio.Application.Sessions;
using LandeVio.Domain;

namespace LandeVio.Application.Mobile;

/// <summary>
/// StoreId may be null; DeviceId and PreferredMode may be omitted.
/// </summary>
public sealed record MobileLoginRequest(
    string UserName,
    string Password,
    Guid? StoreId,
    string DeviceName,
    string DeviceId = "",
    string? PreferredMode = null);

/// <summary>
/// DisabledFeatures is null unless set.
/// </summary>
public sealed record MobileLoginResult(
    string AccessToken,
    BusinessDto Business,
    Guid StoreId,
    string StoreName,
    UserManagementDto User,
    UserRole Role,
    string Mode,
    ReferenceDataSnapshot Snapshot,
    string Message,
    IReadOnlyList<string>? DisabledFeatures = null);
