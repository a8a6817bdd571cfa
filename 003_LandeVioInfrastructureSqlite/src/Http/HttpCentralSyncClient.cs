using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using LandeVio.Application;
using LandeVio.Application.AiOnboarding;
using LandeVio.Application.Billing;
using LandeVio.Application.Catalog;
using LandeVio.Application.Chat;
using LandeVio.Application.Erp;
using LandeVio.Application.Sessions;
using LandeVio.Application.Suppliers;

namespace LandeVio.Infrastructure.Http;

/// <summary>
/// The subscription line of the signed-in business, as the POS window shows it.
/// </summary>
public sealed record ServerAccountStatus(string Status, DateTimeOffset? PaidUntilUtc);

/// <summary>
/// The POS window's client of the cloud API. Paths are relative to the HttpClient's BaseAddress,
/// path prefix included; every call after login carries the bearer token. A 401 or a server error
/// throws HttpRequestException (its text names the status); any other 4xx is one of the API's
/// rules and throws ApiRuleException with the server's message.
/// </summary>
public sealed class HttpCentralSyncClient : ICentralSyncClient
{
    /// <summary>
    /// Web defaults (camelCase names, enums as numbers), as the owner app sends and reads the same API.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient http;
    private string? accessToken;

    public HttpCentralSyncClient(HttpClient http) => this.http = http;

    public bool IsAuthenticated => !string.IsNullOrEmpty(accessToken);

    /// <summary>Null until a login has read it from the server.</summary>
    public ServerAccountStatus? AccountStatus { get; private set; }

    public string BaseAddressText => http.BaseAddress?.ToString().TrimEnd('/') ?? string.Empty;

    // Sign-in, cashier sessions and the outbox.
    public async Task<LoginResult> LoginAsync(LoginRequest request, CancellationToken cancellationToken = default)
    {
        var result = await PostAsync<LoginResult>("/api/auth/login", request, cancellationToken);
        accessToken = result.AccessToken;
        try
        {
            var status = await GetAsync<AccountStatusResult>("/api/account/status", cancellationToken);
            AccountStatus = new ServerAccountStatus(status.Subscription.Status.ToString(), status.Subscription.CurrentPeriodEndsAtUtc);
        }
        catch (Exception ex) when (ex is HttpRequestException or ApiRuleException or JsonException)
        {
            // The status line stays "не проверено"; it never fails a login.
        }
        return result;
    }

    public Task<StartCashierSessionResult> StartSessionAsync(StartCashierSessionRequest request, CancellationToken cancellationToken = default) => PostAsync<StartCashierSessionResult>("/api/sessions/start", request, cancellationToken);
    public Task EndSessionAsync(EndCashierSessionRequest request, CancellationToken cancellationToken = default) => PostAsync<JsonElement?>("/api/sessions/end", request, cancellationToken);
    /// <summary>Pushes the pending outbox events; the answer names the idempotency keys the server accepted.</summary>
    public Task<SyncPushResult> PushLogoutAsync(SyncPushRequest request, CancellationToken cancellationToken = default) => PostAsync<SyncPushResult>("/api/sync/push", request, cancellationToken);
    public Task<IReadOnlyList<CashierSessionDto>> GetCashierSessionsAsync(Guid storeId, int days, CancellationToken cancellationToken = default) => GetAsync<IReadOnlyList<CashierSessionDto>>($"/api/stores/{storeId}/cashier-sessions?days={days}", cancellationToken);
    public Task<IReadOnlyList<CashierAnalyticsDto>> GetCashierAnalyticsAsync(Guid storeId, int days, CancellationToken cancellationToken = default) => GetAsync<IReadOnlyList<CashierAnalyticsDto>>($"/api/stores/{storeId}/cashier-analytics?days={days}", cancellationToken);
    public Task<IReadOnlyList<SpecialOperationDto>> GetSpecialOperationsAsync(Guid storeId, int days, CancellationToken cancellationToken = default) => GetAsync<IReadOnlyList<SpecialOperationDto>>($"/api/stores/{storeId}/special-operations?days={days}", cancellationToken);

    // The shared product catalog (the owner app's paths).
    public Task<IReadOnlyList<CatalogSearchItemDto>> SearchCatalogAsync(string query, int limit, CancellationToken cancellationToken = default) => GetAsync<IReadOnlyList<CatalogSearchItemDto>>($"/api/mobile/catalog/search?q={Uri.EscapeDataString(query)}&limit={limit}", cancellationToken);
    public Task<CatalogSubmitResult> SubmitCatalogAsync(string name, decimal referencePrice, int packSize, string manufacturer, CancellationToken cancellationToken = default) => PostAsync<CatalogSubmitResult>("/api/mobile/catalog/submit", new CatalogSubmitRequest(name, referencePrice, packSize, manufacturer), cancellationToken);

    // Store users and employees.
    public Task<IReadOnlyList<UserManagementDto>> GetUsersAsync(Guid storeId, CancellationToken cancellationToken = default) => GetAsync<IReadOnlyList<UserManagementDto>>($"/api/stores/{storeId}/users", cancellationToken);
    public Task<UserManagementDto> CreateUserAsync(CreateStoreUserRequest request, CancellationToken cancellationToken = default) => PostAsync<UserManagementDto>($"/api/stores/{request.StoreId}/users", request, cancellationToken);
    /// <summary>An employee is a user of the store the request names.</summary>
    public Task<UserManagementDto> CreateEmployeeAsync(CreateStoreUserRequest request, CancellationToken cancellationToken = default) => CreateUserAsync(request, cancellationToken);
    public Task<UserManagementDto> UpdateUserAsync(Guid userId, UpdateStoreUserRequest request, CancellationToken cancellationToken = default) => SendAsync<UserManagementDto>(HttpMethod.Put, $"/api/users/{userId}", Json(request), cancellationToken);

    // The chain: stores, analytics, replenishment, stock, prices, transfers.
    public Task<IReadOnlyList<StoreDto>> GetStoresAsync(CancellationToken cancellationToken = default) => GetAsync<IReadOnlyList<StoreDto>>("/api/erp/stores", cancellationToken);
    public Task<StoreDto> CreateStoreAsync(CreateStoreRequest request, CancellationToken cancellationToken = default) => PostAsync<StoreDto>("/api/erp/stores", request, cancellationToken);
    public Task SetStoreStateAsync(Guid storeId, SetStoreStateRequest request, CancellationToken cancellationToken = default) => PostAsync<JsonElement?>($"/api/erp/stores/{storeId}/state", request, cancellationToken);
    public Task<ChainSummaryDto> GetChainSummaryAsync(int days, CancellationToken cancellationToken = default) => GetAsync<ChainSummaryDto>($"/api/erp/chain-summary?days={days}", cancellationToken);
    /// <summary>An empty answer (204) means no summary for the span: null.</summary>
    public Task<ErpAnalyticsSummaryDto?> GetErpAnalyticsAsync(int days, CancellationToken cancellationToken = default) => GetAsync<ErpAnalyticsSummaryDto?>($"/api/erp/analytics?days={days}", cancellationToken);
    public Task<ReplenishmentPlanDto> GetReplenishmentPlanAsync(Guid warehouseId, int days, CancellationToken cancellationToken = default) => GetAsync<ReplenishmentPlanDto>($"/api/erp/replenishment?warehouseId={warehouseId}&days={days}", cancellationToken);
    /// <summary>Sends lines to one store; returns how many lines the server applied.</summary>
    public async Task<int> ApplyReplenishmentAsync(Guid storeId, IReadOnlyList<ReplenishmentApplyLine> lines, CancellationToken cancellationToken = default) => (await PostAsync<ApplyReplenishmentResult>($"/api/erp/stores/{storeId}/replenishment", lines, cancellationToken)).LinesCreated;
    public Task<IReadOnlyList<StockSearchItemDto>> SearchChainStockAsync(string query, int limit, CancellationToken cancellationToken = default) => GetAsync<IReadOnlyList<StockSearchItemDto>>($"/api/erp/stock/search?q={Uri.EscapeDataString(query)}&limit={limit}", cancellationToken);
    public Task<PricePushResult> PushPricesAsync(PricePushRequest request, CancellationToken cancellationToken = default) => PostAsync<PricePushResult>("/api/erp/price-push", request, cancellationToken);
    public Task<IReadOnlyList<TransferDto>> GetTransfersAsync(CancellationToken cancellationToken = default) => GetAsync<IReadOnlyList<TransferDto>>("/api/erp/transfers", cancellationToken);
    public Task ResolveTransferAsync(Guid transferId, AcceptTransferRequest request, CancellationToken cancellationToken = default) => PostAsync<JsonElement?>($"/api/erp/transfers/{transferId}/resolve", request, cancellationToken);

    // Chat.
    public Task<IReadOnlyList<ChatThreadDto>> ListChatThreadsAsync(CancellationToken cancellationToken = default) => GetAsync<IReadOnlyList<ChatThreadDto>>("/api/chat/threads", cancellationToken);
    public Task<ChatThreadDto> CreateChatThreadAsync(CreateChatThreadRequest request, CancellationToken cancellationToken = default) => PostAsync<ChatThreadDto>("/api/chat/threads", request, cancellationToken);
    /// <summary>Messages of a thread after the sequence number afterSeq, at most limit of them.</summary>
    public Task<IReadOnlyList<ChatMessageDto>> ListChatMessagesAsync(Guid threadId, long afterSeq, int limit, CancellationToken cancellationToken = default) => GetAsync<IReadOnlyList<ChatMessageDto>>($"/api/chat/threads/{threadId}/messages?afterSeq={afterSeq}&limit={limit}", cancellationToken);
    public Task<ChatMessageDto> SendChatMessageAsync(Guid threadId, SendChatMessageRequest request, CancellationToken cancellationToken = default) => PostAsync<ChatMessageDto>($"/api/chat/threads/{threadId}/messages", request, cancellationToken);
    public Task MarkChatReadAsync(Guid threadId, MarkChatReadRequest request, CancellationToken cancellationToken = default) => PostAsync<JsonElement?>($"/api/chat/threads/{threadId}/read", request, cancellationToken);
    public Task<ChatUnreadDto> GetChatUnreadAsync(CancellationToken cancellationToken = default) => GetAsync<ChatUnreadDto>("/api/chat/unread", cancellationToken);

    // The supplier marketplace and the store's contacts.
    public Task<IReadOnlyList<MarketplaceSupplierDto>> ListMarketplaceSuppliersAsync(CancellationToken cancellationToken = default) => GetAsync<IReadOnlyList<MarketplaceSupplierDto>>("/api/marketplace/suppliers", cancellationToken);
    public Task<IReadOnlyList<SupplierCatalogOfferDto>> ListMarketplaceSupplierOffersAsync(Guid supplierId, CancellationToken cancellationToken = default) => GetAsync<IReadOnlyList<SupplierCatalogOfferDto>>($"/api/marketplace/suppliers/{supplierId}/offers", cancellationToken);
    public Task CreateMarketplaceOrderAsync(CreateMarketplaceOrderRequest request, CancellationToken cancellationToken = default) => PostAsync<JsonElement?>("/api/marketplace/orders", request, cancellationToken);
    public Task<IReadOnlyList<MarketplaceOrderDto>> ListMarketplaceOrdersAsync(int limit, CancellationToken cancellationToken = default) => GetAsync<IReadOnlyList<MarketplaceOrderDto>>($"/api/marketplace/orders?limit={limit}", cancellationToken);
    public Task CancelMarketplaceOrderAsync(Guid orderId, CancellationToken cancellationToken = default) => PostAsync<JsonElement?>($"/api/marketplace/orders/{orderId}/cancel", null, cancellationToken);
    public Task<StoreContactDto> GetStoreContactAsync(Guid storeId, CancellationToken cancellationToken = default) => GetAsync<StoreContactDto>($"/api/stores/{storeId}/contact", cancellationToken);
    public Task SaveStoreContactAsync(StoreContactDto contact, CancellationToken cancellationToken = default) => SendAsync<JsonElement?>(HttpMethod.Put, $"/api/stores/{contact.StoreId}/contact", Json(contact), cancellationToken);

    // The AI assistant's pairing key and the store's cameras.
    public Task<AiPairingGenerateResult> CreateAiPairingCodeAsync(Guid storeId, CancellationToken cancellationToken = default) => PostAsync<AiPairingGenerateResult>("/api/ai/pairing/generate", new { StoreId = storeId }, cancellationToken);
    public Task<AiPairingGenerateResult> GenerateAiPairingKeyAsync(Guid storeId, CancellationToken cancellationToken = default) => CreateAiPairingCodeAsync(storeId, cancellationToken);
    public Task PushCameraRegistryAsync(Guid storeId, IReadOnlyList<CameraRegistryEntry> cameras, CancellationToken cancellationToken) => PostAsync<JsonElement?>($"/api/stores/{storeId}/cameras", new CameraRegistryRequest(storeId, cameras), cancellationToken);
    public Task PushCameraFrameAsync(Guid storeId, Guid cameraId, byte[] jpeg, CancellationToken cancellationToken) => SendAsync<JsonElement?>(HttpMethod.Post, $"/api/stores/{storeId}/cameras/{cameraId}/frame", new ByteArrayContent(jpeg) { Headers = { ContentType = new MediaTypeHeaderValue("image/jpeg") } }, cancellationToken);

    private Task<T> GetAsync<T>(string path, CancellationToken cancellationToken) => SendAsync<T>(HttpMethod.Get, path, null, cancellationToken);
    private Task<T> PostAsync<T>(string path, object? body, CancellationToken cancellationToken) => SendAsync<T>(HttpMethod.Post, path, Json(body), cancellationToken);
    private static HttpContent? Json(object? body) => body is null ? null : JsonContent.Create(body, body.GetType(), options: JsonOptions);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, HttpContent? content, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, BaseAddressText + path) { Content = content };
        if (IsAuthenticated)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await http.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var status = (int)response.StatusCode;
            var message = await ReadErrorMessageAsync(response, cancellationToken);
            throw status is >= 400 and < 500 and not 401 and not 408
                ? new ApiRuleException(message)
                : new HttpRequestException($"HTTP {status}: {message}", null, response.StatusCode);
        }
        if (response.StatusCode == HttpStatusCode.NoContent || response.Content.Headers.ContentLength == 0)
            return default!;
        return (await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken))!;
    }

    private static async Task<string> ReadErrorMessageAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var body = (await response.Content.ReadAsStringAsync(cancellationToken)).Trim();
        try
        {
            using var document = JsonDocument.Parse(body);
            foreach (var name in new[] { "message", "detail", "title", "error" })
                if (document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                    return value.GetString()!;
        }
        catch (JsonException)
        {
            // Plain text is shown as it is.
        }
        return body.Length > 0 ? body : $"Сервер ответил HTTP {(int)response.StatusCode}.";
    }
}
