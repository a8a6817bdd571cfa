using LandeVio.Application.Billing;

namespace LandeVio.Application;

/// <summary>
/// The service layer of the LandeVio platform — the business logic a Client
/// Application consumes. Every Client Application operates through this
/// interface, never directly against a store database.
/// </summary>
public interface IAccountService
{
    Task<ServiceResult<BusinessDto>> RegisterBusinessAsync(
        RegisterBusinessRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns business, store, subscription and license together so a client decides account
    /// standing in one read.
    /// </summary>
    Task<ServiceResult<AccountStatusResult>> GetAccountStatusAsync(
        Guid businessId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The request names one device, which is recorded on the license's activation set.
    /// </summary>
    Task<ServiceResult<LicenseResponse>> IssueLicenseAsync(
        LicenseRequest request, CancellationToken cancellationToken = default);
}
