using ZXing.Net.Maui;
using ZXing.Net.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Media;
using System.Net.Http;
using System.Net.Http.Json;
using LandeVio.Contracts.Catalog;
using LandeVio.Contracts.Sales;
using LandeVio.Contracts.KITCHEN;
using LandeVio.Contracts.BarcodeLabels;
using LandeVio.Contracts.Stock;
using LandeVio.Contracts.BRAGUZKA;
using LandeVio.Contracts.Client;
using LandeVio.Contracts.Errors;

namespace LandeVio.Owner.Android;

/// <summary>
/// Photo processing for product images; both operations take JPEG bytes and may return null.
/// </summary>
public interface IProductImageEnhancer
{
    /// <summary>
    /// Callers should check this before offering background removal.
    /// </summary>
    bool CanRemoveBackground { get; }
    string Engine { get; }
    Task<byte[]?> RemoveBackgroundAsync(byte[] jpeg, CancellationToken cancellationToken);
    Task<byte[]?> AutoEnhanceAsync(byte[] jpeg, CancellationToken cancellationToken);
}
