/*
 * Saves, finds and deletes one jpg per product on local disk. Every path comes from PathFor, built
 * from the root, business ID and product ID, so all members agree on the location.
 */
namespace LandeVio.Application.Catalog;

/// <summary>
/// Disk storage for catalog product images.
///
/// Each image is a jpg stored under
/// {RootPath}/{businessId}/products/{productId}.jpg.
/// </summary>
public sealed class ProductImageStorage
{
    public ProductImageStorage(string rootPath) => RootPath = rootPath;

    public string RootPath { get; }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens; changing it here would make lookups miss
    /// files already saved.
    /// </summary>
    private string PathFor(Guid businessId, Guid productId) =>
        System.IO.Path.Combine(RootPath, businessId.ToString("N"), "products", $"{productId:N}.jpg");

    public async Task SaveAsync(Guid businessId, Guid productId, byte[] bytes, CancellationToken cancellationToken)
    {
        var dest = PathFor(businessId, productId);
        // Creates the business and products folders on first save; WriteAllBytesAsync then
        // replaces any existing image.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(dest)!);
        await System.IO.File.WriteAllBytesAsync(dest, bytes, cancellationToken);
    }

    public bool Exists(Guid businessId, Guid productId) =>
        System.IO.File.Exists(PathFor(businessId, productId));

    public string? TryGetPath(Guid businessId, Guid productId)
    {
        var path = PathFor(businessId, productId);
        // Returns null rather than a path when no image is stored.
        return System.IO.File.Exists(path) ? path : null;
    }

    public void TryDelete(Guid businessId, Guid productId)
    {
        // Best-effort: the exists check and delete can race with another deleter, so IO and access
        // errors are swallowed instead of thrown.
        try
        {
            var path = PathFor(businessId, productId);
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }
        }
        catch (System.IO.IOException) { /* missing-file already-deleted is fine */ }
        catch (UnauthorizedAccessException) { /* race-deletion; ignore */ }
    }
}
