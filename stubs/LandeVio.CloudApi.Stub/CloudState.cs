// Stand-in for the LandeVio cloud API: the server's state, kept in memory and seeded at start
// from seed.json. Nothing is written back; a restart begins from the seed again.
using System.Text.Json;
using System.Text.Json.Serialization;
using LandeVio.Application;
using LandeVio.Application.AiOnboarding;
using LandeVio.Application.Billing;
using LandeVio.Application.Catalog;
using LandeVio.Application.Chat;
using LandeVio.Application.Erp;
using LandeVio.Application.Mobile;
using LandeVio.Application.Security;
using LandeVio.Application.Sessions;
using LandeVio.Application.Suppliers;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Network;
using LandeVio.Domain.Sales;
using LandeVio.Domain.Security;
using LandeVio.Domain.Sync;

namespace LandeVio.CloudApi.Stub;

public sealed class ChatThread(Guid id, Guid businessId, string title, DateTimeOffset createdAtUtc)
{
    public Guid Id { get; } = id;
    public Guid BusinessId { get; } = businessId;
    public string Title { get; } = title;
    public DateTimeOffset CreatedAtUtc { get; } = createdAtUtc;
    public List<ChatMessageDto> Messages { get; } = [];
    /// <summary>Last read sequence per user.</summary>
    public Dictionary<Guid, long> ReadSeq { get; } = [];
}

public sealed class CloudState
{
    public List<BusinessDto> Businesses { get; } = [];
    public List<StoreDto> Stores { get; } = [];
    public List<UserAccount> Users { get; } = [];
    /// <summary>Each store's reference data: products, suppliers, lots and purchase invoices.</summary>
    public Dictionary<Guid, ReferenceDataSnapshot> Snapshots { get; } = [];
    public List<(Guid StoreId, Guid ProductId, DateOnly Day, double Units)> Sales { get; } = [];
    public List<MobileCustomerDebtDto> Debts { get; } = [];
    public List<ChatThread> Threads { get; } = [];
    public List<TransferRequest> Transfers { get; } = [];
    public Dictionary<string, RegisterMobileDeviceRequest> Devices { get; } = [];
    public List<AppReleaseDto> Releases { get; } = [];
    public List<CatalogSearchItemDto> Catalog { get; } = [];
    public Dictionary<string, Guid> Tokens { get; } = [];
    /// <summary>The store a token signed in to, for calls that name no store; else the user's own store.</summary>
    public Dictionary<string, Guid> TokenStores { get; } = [];
    public List<CashierSessionDto> Sessions { get; } = [];
    /// <summary>Receipts the tills pushed, and each pushed idempotency key with its processing error (null when applied).</summary>
    public List<SaleTransaction> PushedSales { get; } = [];
    public Dictionary<string, string?> SyncKeys { get; } = [];
    public List<MarketplaceSupplierDto> MarketplaceSuppliers { get; } = [];
    public Dictionary<Guid, List<SupplierCatalogOfferDto>> Offers { get; } = [];
    public List<MarketplaceOrderDto> Orders { get; } = [];
    public Dictionary<Guid, StoreContactDto> Contacts { get; } = [];
    /// <summary>The AI assistant's pairing code per store; a new one replaces the last.</summary>
    public Dictionary<Guid, AiPairingGenerateResult> PairingCodes { get; } = [];
    public CameraRelayStore Cameras { get; } = new();
    /// <summary>Goods receipts already recorded, by the client's idempotency id.</summary>
    public Dictionary<Guid, MobileGoodsReceiptResult> Receipts { get; } = [];
    /// <summary>The launcher's manual payment requests; all stay Pending, none is ever approved.</summary>
    public List<ManualPaymentRequestDto> ManualPayments { get; } = [];
    /// <summary>The launcher's checkouts with their time; none is ever paid.</summary>
    public List<(CheckoutRequest Request, DateTimeOffset AtUtc)> Checkouts { get; } = [];

    public StoreDto StoreOf(UserAccount user) => Stores.First(s => s.Id == user.StoreId);
    public BusinessDto BusinessOf(UserAccount user) => Businesses.First(b => b.Id == StoreOf(user).BusinessId);

    /// <summary>The highest release of a channel, or null when it has none.</summary>
    public AppReleaseDto? LatestRelease(string channel) =>
        Releases.Where(r => r.Channel == channel).OrderByDescending(r => Version.TryParse(r.Version, out var v) ? v : new Version()).FirstOrDefault();

    public decimal StockOf(Guid storeId, Guid productId) =>
        Snapshots[storeId].Lots.Where(l => l.ProductId == productId).Sum(l => l.QuantityBase);

    public static CloudState Load(string path)
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(path), options)!;
        var state = new CloudState();
        var now = DateTimeOffset.UtcNow;
        var today = DateOnly.FromDateTime(now.UtcDateTime);
        state.Releases.AddRange(seed.Releases);
        state.Catalog.AddRange(seed.Catalog.Select(c => new CatalogSearchItemDto(Guid.NewGuid(), c.Name, c.ReferencePrice, c.PackSize, c.Manufacturer)));
        foreach (var b in seed.Businesses)
        {
            state.Businesses.Add(new BusinessDto(b.Id, b.Name, b.OwnerName, b.OwnerEmail, b.IsSuspended, now.AddDays(-400)));
            foreach (var s in b.Stores)
                state.Stores.Add(new StoreDto(s.Id, b.Id, null, null, s.Name,
                    s.Type == "warehouse" ? StoreNodeKind.Warehouse : StoreNodeKind.Store, true, now.AddDays(-400), s.Type));
            foreach (var u in b.Users)
                state.Users.Add(new UserAccount(u.Id, u.StoreId, u.UserName, u.DisplayName, u.Role, true, PasswordHasher.Hash(u.Password)));
            foreach (var s in b.Stores)
            {
                var products = b.Products.Select(p => new Product(p.Id, s.Id, p.Sku, p.Name, p.Barcode, UnitKind.Piece,
                    Money.Somoni(p.Price), p.Manufacturer,
                    [new ProductUnit(p.Id, p.Id, UnitKind.Piece, "Штука", 1m, true, Money.Somoni(p.Price))])
                {
                    SalePrice = Money.Somoni(p.Price),
                    PurchasePrice = Money.Somoni(p.Cost),
                }).ToList();
                var lots = b.Stock.Where(x => x.Store == s.Id).Select(x => new InventoryLot(Guid.NewGuid(), s.Id, x.Product, "-",
                    x.ExpiresInDays is { } d ? today.AddDays(d) : null, x.Qty,
                    Money.Somoni(b.Products.First(p => p.Id == x.Product).Cost), now.AddDays(-30))).ToList();
                var suppliers = b.Suppliers.Select(x => new Supplier(x.Id, s.Id, x.Name, x.Phone)).ToList();
                state.Snapshots[s.Id] = new ReferenceDataSnapshot(products, suppliers, [], [], lots, [],
                    new SyncCheckpoint(s.Id, now, now), []);
            }
            // Sales history: PerDay units a day over the last Days days, ending yesterday.
            foreach (var x in b.Sales)
                for (var day = 1; day <= x.Days; day++)
                    state.Sales.Add((x.Store, x.Product, today.AddDays(-day), x.PerDay));
            foreach (var d in b.Debts)
            {
                var store = b.Stores.First(s => s.Id == d.Store);
                state.Debts.Add(new MobileCustomerDebtDto(d.Id, d.Store, store.Name, d.Debtor, d.Phone, d.Amount, d.Paid,
                    d.Amount - d.Paid, "TJS", now.AddDays(-d.DaysAgo), null));
            }
            foreach (var t in b.Chat)
            {
                var thread = new ChatThread(Guid.NewGuid(), b.Id, t.Title, now.AddDays(-3));
                foreach (var m in t.Messages)
                {
                    var sender = state.Users.First(u => u.UserName == m.From);
                    thread.Messages.Add(new ChatMessageDto(Guid.NewGuid(), thread.Id, thread.Messages.Count + 1, sender.Id,
                        sender.DisplayName, m.Body, now.AddHours(-thread.Messages.Count - 1)));
                }
                state.Threads.Add(thread);
            }
            var owner = state.Users.First(u => u.Role == UserRole.Owner && state.StoreOf(u).BusinessId == b.Id);
            foreach (var t in b.Transfers)
                state.Transfers.Add(new TransferRequest(Guid.NewGuid(), b.Id, t.From, t.To, TransferStatus.Requested, now.AddHours(-2), owner.Id,
                    null, null, t.Lines.Select(l => new TransferLine(l.Product, l.Qty, null)).ToList()));
        }
        foreach (var m in seed.Marketplace)
        {
            state.MarketplaceSuppliers.Add(new MarketplaceSupplierDto(m.Id, m.Name, m.Region, m.Offers.Count, m.MinOrderTotal));
            state.Offers[m.Id] = m.Offers.Select(o => new SupplierCatalogOfferDto(o.Id, o.Name, o.Barcode, o.Manufacturer, o.UnitPrice,
                o.PackSize, true, now.AddDays(-30), now.AddDays(-30), o.Moq)).ToList();
        }
        return state;
    }

    private sealed record Seed(List<SeedBusiness> Businesses, List<AppReleaseDto> Releases, List<CatalogSubmitRequest> Catalog,
        List<SeedMarketSupplier> Marketplace);
    private sealed record SeedBusiness(Guid Id, string Name, string OwnerName, string OwnerEmail, bool IsSuspended,
        List<SeedStore> Stores, List<SeedUser> Users, List<SeedProduct> Products, List<SeedSupplier> Suppliers,
        List<SeedStock> Stock, List<SeedSales> Sales, List<SeedDebt> Debts, List<SeedThread> Chat, List<SeedTransfer> Transfers);
    private sealed record SeedStore(Guid Id, string Name, string Type);
    private sealed record SeedUser(Guid Id, Guid StoreId, string UserName, string DisplayName, UserRole Role, string Password);
    private sealed record SeedProduct(Guid Id, string Sku, string Name, string? Barcode, string? Manufacturer, decimal Price, decimal Cost);
    private sealed record SeedSupplier(Guid Id, string Name, string? Phone);
    private sealed record SeedStock(Guid Store, Guid Product, decimal Qty, int? ExpiresInDays);
    private sealed record SeedSales(Guid Store, Guid Product, double PerDay, int Days);
    private sealed record SeedDebt(Guid Id, Guid Store, string Debtor, string? Phone, decimal Amount, decimal Paid, int DaysAgo);
    private sealed record SeedThread(string Title, List<SeedMessage> Messages);
    private sealed record SeedMessage(string From, string Body);
    private sealed record SeedTransfer(Guid From, Guid To, List<SeedTransferLine> Lines);
    private sealed record SeedTransferLine(Guid Product, decimal Qty);
    private sealed record SeedMarketSupplier(Guid Id, string Name, string Region, decimal? MinOrderTotal, List<SeedOffer> Offers);
    private sealed record SeedOffer(Guid Id, string Name, string? Barcode, string? Manufacturer, decimal UnitPrice, int? PackSize, decimal? Moq);
}
