using System.IO;

namespace LandeVio.Application.Erp;

/// Stores task-proof photos on the local filesystem:
///   {root}/{businessId:N}/{taskId:N}/{photoId:N}.jpg
public sealed class ProofPhotoStorage
{
    public ProofPhotoStorage(string rootPath) => RootPath = rootPath;

    public string RootPath { get; }

    private string PathFor(Guid businessId, Guid taskId, Guid photoId) =>
        Path.Combine(RootPath, businessId.ToString("N"), taskId.ToString("N"), $"{photoId:N}.jpg");

    public async Task SaveAsync(Guid businessId, Guid taskId, Guid photoId, byte[] bytes, CancellationToken cancellationToken)
    {
        var path = PathFor(businessId, taskId, photoId);
        // WriteAllBytesAsync does not create folders, so the business and task folders must exist
        // first; CreateDirectory is a no-op when they already do.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // An existing photo with the same ids is overwritten.
        await File.WriteAllBytesAsync(path, bytes, cancellationToken);
    }

    public bool Exists(Guid businessId, Guid taskId, Guid photoId) =>
        File.Exists(PathFor(businessId, taskId, photoId));

    public string? TryGetPath(Guid businessId, Guid taskId, Guid photoId)
    {
        var path = PathFor(businessId, taskId, photoId);
        return File.Exists(path) ? path : null;
    }

    /// Best-effort removal of a photo and, once empty, its task folder. IO and access errors are ignored — a
    /// leftover file is harmless.
    public void TryDelete(Guid businessId, Guid taskId, Guid photoId)
    {
        try
        {
            var path = PathFor(businessId, taskId, photoId);
            if (File.Exists(path)) File.Delete(path);

            var dir = Path.GetDirectoryName(path)!;
            // Directory.Delete without recursion throws IOException while other photos remain in
            // the task folder, so the folder is removed only with its last photo; the business
            // folder is never removed.
            Directory.Delete(dir); // only succeeds once it's empty
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // ignore
        }
    }
}
