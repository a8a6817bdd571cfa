/*
 * Shared constants, the navigation table, small sales and account helpers and several nested
 * helper types for the main window. The sales helpers turn sale lines into totals and margins
 * using reference purchase prices, and the account helpers pick users by store or by match with
 * the signed-in user. CameraRelaySession finds a camera snapshot URL and auth mode that work, then
 * reuses that pair on each later grab until a fetch fails. FaceEnrollmentCapture keeps face
 * samples in memory and hands progress, completion and failure back to the UI thread. The
 * remaining types pair supplier offers with their input controls or carry reorder recommendation
 * results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using LandeVio.Application.Security;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Sales;
using LandeVio.Domain.Security;

namespace LandeVio.App.WinUI
{
    public sealed partial class MainWindow : Window
    {
        private static readonly TimeSpan VisitorFlushInterval = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan FaceSightingThrottle = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan FacePresenceWindow = TimeSpan.FromMinutes(10);
        /// <summary>
        /// One static matcher instance is shared by every MainWindow in the process.
        /// </summary>
        private static readonly LandeVio.Application.FaceRecognition.FaceMatcher FaceIdentifier = new();
        // Shared brushes, built once and reused across renders.
        private static readonly SolidColorBrush MarketplaceMutedBrush = new(Windows.UI.Color.FromArgb(255, 75, 85, 99));
        private static readonly SolidColorBrush MarketplaceErrorBrush = new(Windows.UI.Color.FromArgb(255, 185, 28, 28));
        private static readonly SolidColorBrush MarketplaceOkBrush = new(Windows.UI.Color.FromArgb(255, 4, 120, 87));
        /// <summary>
        /// This is the latest date DateOnly can hold.
        /// </summary>
        private static readonly DateOnly LongTermExpirationDate = new(9999, 12, 31);
        /// <summary>
        /// Together with the maximum below, this bounds the auto-flush retry delay between 30
        /// seconds and 10 minutes.
        /// </summary>
        private static readonly TimeSpan MinAutoFlushBackoff = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan MaxAutoFlushBackoff = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan ReferencePullInterval = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan PoisonOutboxAge = TimeSpan.FromHours(24);
        /// <summary>
        /// Entries with a null Module (dashboard and chat) carry no module; several tags share one
        /// module, such as Settings for cameras, settings and backups.
        /// </summary>
        private static readonly (string Tag, string Glyph, string Label, AppModule? Module)[] NavCatalog =
        {
            ("dashboard", "\uE80F", "Главная", null),
            ("products", "\uE719", "Товары", AppModule.ProductCatalog),
            ("sales", "\uE7BF", "Продажи", AppModule.SalesReports),
            ("pos", "\uE7BD", "Касса", AppModule.SalesTills),
            ("purchases", "\uE7B8", "Поставки", AppModule.PurchaseDocuments),
            ("inventory", "\uE8F1", "Склад", AppModule.Inventory),
            ("suppliers", "\uE8D6", "Поставщики", AppModule.Suppliers),
            ("staff", "\uE902", "Сотрудники", AppModule.Users),
            ("chat", "\uE8BD", "Чат", null),
            ("analytics", "\uE9D9", "Аналитика и финансы", AppModule.Analytics),
            ("recommendations", "", "Рекомендации", AppModule.Analytics),
            ("erp", "\uE825", "Магазины и склады", AppModule.Erp),
            ("cameras", "\uE714", "Камеры", AppModule.Settings),
            ("settings", "\uE713", "Настройки", AppModule.Settings),
            ("backups", "\uE74E", "Резервные копии", AppModule.Settings)
        };

        /// <summary>
        /// The brand comes from the URL's shape, so the message names the brand that URL implies.
        /// </summary>
        private static CameraProbeResult SuccessfulProbeResult(string url)
        { var brand = CameraStore.BrandFromSnapshotUrl(url); return new CameraProbeResult(true, brand, "Камера подключена (" + CameraStore.BrandLabel(brand) + ")"); }
        /// <summary>
        /// Any exception thrown while reading Total makes the result fall back to Subtotal.
        /// </summary>
        internal static decimal SaleTotalAmount(SaleTransaction t) { try { return t.Total.Amount; } catch { return t.Subtotal.Amount; } }
        private ProductSalesMetric BuildProductSalesMetric(IGrouping<Guid, SaleLine> group)
        {
            var product = products.FirstOrDefault(x => x.Id == group.Key);
            var qty = group.Sum(x => x.Quantity);
            var revenue = group.Sum(x => x.LineTotal.Amount);
            // Margin per line is (unit price minus reference purchase price) times quantity, e.g.
            // price 120, reference 80, quantity 3 gives 120.
            var margin = group.Sum(x => (x.UnitPrice.Amount - ReferencePurchasePrice(x.ProductId)) * x.Quantity);
            // If the product is not in the loaded list, the name comes from the first line's
            // stored product name.
            return new ProductSalesMetric(product?.NameRu ?? group.First().ProductNameRu, group.Key, qty, revenue, margin);
        }
        /// <summary>
        /// Same per-line formula as the margin sum in BuildProductSalesMetric, so both agree.
        /// </summary>
        private decimal SaleLineMargin(SaleLine x) => (x.UnitPrice.Amount - ReferencePurchasePrice(x.ProductId)) * x.Quantity;
        private bool HasCurrentLineMoves(SaleLine line) => currentLineMovements.ContainsKey(line.Id);
        /// <summary>
        /// The indexer throws when the line has no entry, so check HasCurrentLineMoves first.
        /// </summary>
        private IEnumerable<InventoryMovement> CurrentLineMoves(SaleLine line) => currentLineMovements[line.Id];
        // Product filter matches name, SKU, barcode, manufacturer or category.
        internal static bool MatchesProduct(Product product, string filter)
            => string.IsNullOrWhiteSpace(filter) || new[] { product.NameRu, product.Sku, product.Barcode, product.Manufacturer, product.Category }.Any(value => SearchMatches(value, filter));
        private bool IsThisStoreAccount(UserAccount x) => x.StoreId == storeId;
        /// <summary>
        /// A match by Id wins outright; otherwise the account must be in this store and its user
        /// name equal ignoring case.
        /// </summary>
        private bool IsCurrentUserAccount(UserAccount x) => x.Id == currentUser.Id || (x.StoreId == storeId && x.UserName.Equals(currentUser.UserName, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Сессия опроса снимков одной камеры: запоминает рабочий URL и способ
        /// авторизации; Dispose освобождает HttpClient.
        /// </summary>
        private sealed class CameraRelaySession : IDisposable
        {
            /// <summary>
            /// The session itself never reads or changes these two counters.
            /// </summary>
            public int ConsecutiveFailures;
            public int SkipTicks;

            /// <summary>
            /// Built on the first GrabAsync with that call's camera credentials and kept until
            /// Dispose.
            /// </summary>
            private HttpClient http;
            private string workingUrl;
            private bool useDigest;

            public async Task<byte[]> GrabAsync(StoreCamera camera, CancellationToken token)
            {
                var password = CameraStore.UnprotectPassword(camera.ProtectedPassword);
                // PreAuthenticate sends credentials on requests after the first challenge, and the
                // 4-second timeout keeps one dead URL from stalling a tick.
                http ??= new HttpClient(new HttpClientHandler
                {
                    Credentials = new NetworkCredential(camera.UserName, password),
                    PreAuthenticate = true
                }) { Timeout = TimeSpan.FromSeconds(4) };
                try
                {
                    // Once a URL has worked, only that URL and auth mode are tried.
                    if (workingUrl != null)
                    {
                        var direct = await CameraPoller.FetchAsync(http, workingUrl, camera.UserName, password, useDigest, token);
                        if (direct.Outcome == FetchOutcome.Ok && direct.Bytes is { Length: > 0 })
                        {
                            return direct.Bytes;
                        }
                        // Clearing the URL and returning null here means no other candidates are
                        // tried this tick; the next call runs the full search.
                        workingUrl = null; // кэшированный URL протух — переразведка со следующего тика
                        return null;
                    }
                    // Candidates are tried in order and the first one returning a non-empty body
                    // is cached.
                    foreach (var candidate in CameraStore.SnapshotCandidates(camera))
                    {
                        // Checked before each candidate so a cancelled search stops between
                        // fetches.
                        token.ThrowIfCancellationRequested();
                        // Each candidate is first fetched with the digest flag off. Only an
                        // Unauthorized answer leads to a second fetch with the flag on. Any other
                        // failure moves straight to the next candidate.
                        var basic = await CameraPoller.FetchAsync(http, candidate, camera.UserName, password, false, token);
                        // An Ok outcome with an empty body counts as failure, like any other
                        // non-Ok result.
                        if (basic.Outcome == FetchOutcome.Ok && basic.Bytes is { Length: > 0 })
                        {
                            workingUrl = candidate;
                            useDigest = false;
                            return basic.Bytes;
                        }
                        if (basic.Outcome != FetchOutcome.Unauthorized)
                        {
                            continue;
                        }
                        var digest = await CameraPoller.FetchAsync(http, candidate, camera.UserName, password, true, token);
                        if (digest.Outcome == FetchOutcome.Ok && digest.Bytes is { Length: > 0 })
                        {
                            workingUrl = candidate;
                            useDigest = true;
                            return digest.Bytes;
                        }
                    }
                    // No candidate gave an image, so workingUrl stays null and the next call
                    // searches again.
                    return null;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation must reach the caller rather than look like a missing frame.
                    throw; // навигация ушла со вкладки
                }
                catch
                {
                    // Any other exception is swallowed and reported as no frame, with the cache
                    // left unchanged.
                    return null; // сетевая ошибка — нет кадра в этом тике
                }
            }

            public void Dispose()
            {
                try { http?.Dispose(); } catch { }
                // Nulling the field lets a later GrabAsync build a fresh client.
                http = null;
            }
        }

        private sealed record CameraProbeResult(bool Ok, string Brand, string Message);

        /// <summary>
        /// Сбор образцов лица для регистрации: сэмплы хранятся в памяти,
        /// уведомления о ходе доставляются в UI-поток.
        /// </summary>
        private sealed class FaceEnrollmentCapture
        {
            /// <summary>
            /// If each sample waits SampleSpacing after the previous one, ten samples span at least
            /// 6.3 seconds, nine gaps of 700 ms.
            /// </summary>
            public const int TargetSamples = 10;
            public static readonly TimeSpan SampleSpacing = TimeSpan.FromMilliseconds(700);

            private readonly Microsoft.UI.Dispatching.DispatcherQueue uiDispatcher;

            public FaceEnrollmentCapture(Guid userId, string displayName, Microsoft.UI.Dispatching.DispatcherQueue dispatcher)
            {
                this.uiDispatcher = dispatcher;
                this.UserId = userId;
                this.DisplayName = displayName;
                this.Samples = new List<float[]>();
            }

            public Guid UserId { get; }
            public string DisplayName { get; }
            public List<float[]> Samples { get; }
            public DateTimeOffset LastSampleUtc { get; set; }
            /// <summary>
            /// Volatile so a cancel set on one thread is seen by the capture loop on another
            /// without locking.
            /// </summary>
            public volatile bool Cancelled;
            /// <summary>
            /// Callbacks run on the UI thread, and each is null-checked when the queued work runs,
            /// not when it is queued.
            /// </summary>
            public Action<int, string> OnProgress;
            public Action OnCompleted;
            public Action<string> OnFailed;

            public void ReportProgress(string guidance)
            {
                // The count is read now, so the UI shows the count at report time even if more
                // samples arrive before the queued call runs.
                var captured = this.Samples.Count;
                // TryEnqueue's result is ignored, so if the queue refuses the work the update is
                // dropped.
                this.uiDispatcher.TryEnqueue(() => this.OnProgress?.Invoke(captured, guidance));
            }

            public void ReportCompleted() => this.uiDispatcher.TryEnqueue(() => this.OnCompleted?.Invoke());
            public void ReportFailed(string message) => this.uiDispatcher.TryEnqueue(() => this.OnFailed?.Invoke(message));
        }

        private sealed class MarketplaceOfferEntry
        {
            public required LandeVio.Application.Suppliers.SupplierCatalogOfferDto Offer { get; init; }
            public required NumberBox QuantityBox { get; init; }
            public required TextBlock MoqHint { get; init; }
            /// <summary>
            /// An empty NumberBox yields NaN; NaN, zero and negatives all become 0, while 2.5 stays
            /// 2.5.
            /// </summary>
            public decimal Quantity { get { var value = this.QuantityBox.Value; return !double.IsNaN(value) && value > 0 ? (decimal)value : 0m; } }
        }

        // Рекомендации к заказу, сгруппированные по поставщику.
        private sealed record RecoOrderGroup(
            Guid? SupplierId,
            string SupplierName,
            IReadOnlyList<LandeVio.Application.Recommendations.ReorderSuggestion> Items,
            double TotalCost);

        /// <summary>
        /// Positions and the four counters are item counts, while TotalCost is a sum.
        /// </summary>
        private sealed record RecoSummary(int Positions, double TotalCost, int Stockout, int Dead, int NearExpiry, int TrendingUp);

    }
}
