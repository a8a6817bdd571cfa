/*
 * Declares JPEG-in, JPEG-out image operations, a flag for background removal, and an engine name;
 * both operations may return null.
 */
using Microsoft.Maui.Devices;
using Microsoft.Maui.Media;
using System.Net.Http;
using System.Net.Http.Json;

namespace LandeVio.Owner.Android;

public interface IProductImageEnhancer
{
    bool CanRemoveBackground { get; }
    string Engine { get; }
    Task<byte[]?> RemoveBackgroundAsync(byte[] jpeg, CancellationToken cancellationToken);
    Task<byte[]?> AutoEnhanceAsync(byte[] jpeg, CancellationToken cancellationToken);
}
