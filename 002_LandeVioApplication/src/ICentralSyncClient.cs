/*
 * Asynchronous client contract for the central service, covering login, logout push, catalog
 * search and submission, camera registry and frame upload, and fetching ERP analytics. Every call
 * takes a cancellation token.
 */
using LandeVio.Application.Catalog;
using LandeVio.Application.Erp;

namespace LandeVio.Application;

public interface ICentralSyncClient
{
    Task<LoginResult> LoginAsync(LoginRequest request, CancellationToken cancellationToken);
    Task<SyncPushResult> PushLogoutAsync(SyncPushRequest request, CancellationToken cancellationToken);
    Task<IReadOnlyList<CatalogSearchItemDto>> SearchCatalogAsync(string query, int limit, CancellationToken cancellationToken);
    Task<CatalogSubmitResult> SubmitCatalogAsync(string name, decimal referencePrice, int packSize, string manufacturer, CancellationToken cancellationToken);
    Task PushCameraRegistryAsync(Guid storeId, IReadOnlyList<CameraRegistryEntry> cameras, CancellationToken cancellationToken);
    /// <summary>
    /// Sends one camera frame as raw JPEG bytes for the given store and camera.
    /// </summary>
    Task PushCameraFrameAsync(Guid storeId, Guid cameraId, byte[] jpeg, CancellationToken cancellationToken);
    /// <summary>
    /// The result is nullable, so callers must handle the case where no summary is returned.
    /// </summary>
    Task<ErpAnalyticsSummaryDto?> GetErpAnalyticsAsync(int days, CancellationToken cancellationToken);
}
