using LandeVio.Application.Mobi;
using LandeVio.Application.Suppliers;
using LandeVio.Domain;

namespace LandeVio.Tests.Suppliers;

public sealed class SupplierRulesTests
{
    [Theory]
    [InlineData(0, 1, false)]
    [InlineData(201, 1, false)]
    [InlineData(1, 0, false)]
    [InlineData(1, 1, true)]
    public void MarketplaceOrderRules_refuse_empty_oversized_invalid_or_repeated_lines(int lines, decimal quantity, bool emptyOffer)
    {
        var offers = Enumerable.Range(0, lines).Select(_ => new MarketplaceOrderLineRequest(emptyOffer ? Guid.Empty : Guid.NewGuid(), quantity)).ToList();

        Assert.Throws<LandeVioDomainException>(() => MarketplaceOrderRules.ValidateLines(offers));
    }

    [Fact]
    public void MarketplaceOrderRules_accept_orders_that_meet_minimums_and_bound_notes()
    {
        MarketplaceOrderRules.ValidateLines(Enumerable.Range(0, 200).Select(_ => new MarketplaceOrderLineRequest(Guid.NewGuid(), 1m)).ToList());
        MarketplaceOrderRules.EnforceMoq("Мука", 5m, 5m);
        MarketplaceOrderRules.EnforceMinOrderTotal(100m, 100m);
        MarketplaceOrderRules.EnforceStoreContact("ул. Рудаки 1", "+992 900");
        var repeated = new MarketplaceOrderLineRequest(Guid.NewGuid(), 1m);

        Assert.Throws<LandeVioDomainException>(() => MarketplaceOrderRules.ValidateLines([repeated, repeated with { QuantityBase = 2m }]));

        Assert.Throws<LandeVioDomainException>(() => MarketplaceOrderRules.EnforceMoq("Мука", 5m, 4.99m));
        Assert.Throws<LandeVioDomainException>(() => MarketplaceOrderRules.EnforceMinOrderTotal(100m, 99.99m));
        Assert.Throws<LandeVioDomainException>(() => MarketplaceOrderRules.EnforceStoreContact("ул. Рудаки 1", " "));
        Assert.Equal((null, 500, 300), (MarketplaceOrderRules.NormalizeNote("  "), MarketplaceOrderRules.NormalizeNote(new string('н', 620))!.Length, MarketplaceOrderRules.NormalizeDeclineReason(new string('п', 400))!.Length));
    }

    [Theory]
    [InlineData(" ", 1, 1, null)]
    [InlineData("long", 1, 1, null)]
    [InlineData("Мука", 0, 1, null)]
    [InlineData("Мука", 1, 0, null)]
    [InlineData("Мука", 1, 1, -1)]
    public void DistributionOrderRules_refuse_incomplete_lines(string name, decimal quantity, decimal cost, int? salePrice)
    {
        var line = new DistributionOrderLineRequest(null, name == "long" ? new string('м', 301) : name, null, null, null, quantity, cost, salePrice);

        Assert.Throws<LandeVioDomainException>(() => DistributionOrderRules.ValidateLines([line]));
    }

    [Fact]
    public void DistributionOrderRules_accept_complete_lines_and_cut_long_notes()
    {
        DistributionOrderRules.ValidateLines([new DistributionOrderLineRequest(null, " Мука ", null, null, null, 1m, 1m, 0m)]);

        Assert.Throws<LandeVioDomainException>(() => DistributionOrderRules.ValidateLines(null));
        Assert.Equal((null, 500), (DistributionOrderRules.NormalizeNote(" "), DistributionOrderRules.NormalizeNote(new string('н', 620))!.Length));
    }

    [Fact]
    public void SupplierCapabilityRules_trim_names_and_check_external_lines()
    {
        Assert.Equal("Ориён", SupplierCapabilityRules.ValidateSupplierName("  Ориён "));
        Assert.Throws<LandeVioDomainException>(() => SupplierCapabilityRules.ValidateSupplierName(new string('о', 201)));
        Assert.Throws<LandeVioDomainException>(() => SupplierCapabilityRules.ValidateRecipientName(null));
        SupplierCapabilityRules.ValidateExternalLines([new ExternalOrderLineRequest("Мука", 1m, 1m)]);
        Assert.Throws<LandeVioDomainException>(() => SupplierCapabilityRules.ValidateExternalLines([new ExternalOrderLineRequest("Мука", 1m, 0m)]));
        Assert.Throws<LandeVioDomainException>(() => SupplierCapabilityRules.ValidateExternalLines([]));
    }

    [Theory]
    [InlineData(" 460 ", null, "x", 0)]
    [InlineData("999", "catalog", "x", 1)]
    [InlineData(null, null, " МУКА ", 2)]
    [InlineData("460x", "other", "Соль", -1)]
    public void DistributionProductResolver_matches_barcode_then_catalog_then_name(string? barcode, string? catalog, string name, int expected)
    {
        var catalogId = Guid.NewGuid();
        DestinationProductCandidate[] candidates = [new(Guid.NewGuid(), "460", null, "Сахар"), new(Guid.NewGuid(), null, catalogId, "Рис"), new(Guid.NewGuid(), null, null, "Мука")];
        var id = catalog switch { "catalog" => catalogId, "other" => Guid.NewGuid(), _ => (Guid?)null };

        Assert.Equal(expected < 0 ? null : candidates[expected].Id, DistributionProductResolver.ResolveExisting(barcode, id, name, candidates));
    }

    [Fact]
    public void SupplierLinkAuthorizer_needs_an_active_link_between_the_same_parties()
    {
        Guid supplier = Guid.NewGuid(), business = Guid.NewGuid(), store = Guid.NewGuid();
        var link = new SupplierStoreLink(Guid.NewGuid(), supplier, business, store, SupplierLinkStatuses.Active, "store", T.Now, T.Now, null);
        var order = new DistributionOrder(Guid.NewGuid(), supplier, link.Id, business, store, DistributionOrderStatuses.Offered, T.Now);

        Assert.True(SupplierLinkAuthorizer.CanDistributeTo(supplier, store, (_, _) => link));
        Assert.False(SupplierLinkAuthorizer.CanDistributeTo(supplier, Guid.NewGuid(), (_, _) => link));
        Assert.False(SupplierLinkAuthorizer.CanDistributeTo(supplier, store, (_, _) => link with { Status = SupplierLinkStatuses.Revoked }));
        Assert.True(SupplierLinkAuthorizer.CanStoreResolve(business, order, _ => link));
        Assert.False(SupplierLinkAuthorizer.CanStoreResolve(business, order with { Status = DistributionOrderStatuses.Accepted }, _ => link));
        Assert.False(SupplierLinkAuthorizer.CanStoreResolve(business, order, _ => link with { StoreId = Guid.NewGuid() }));
    }

    [Theory]
    [InlineData(" Supplier ", false, true)]
    [InlineData("hub", false, false)]
    [InlineData(null, true, false)]
    [InlineData("business", true, false)]
    public void AuthScopes_keep_supplier_and_hub_tokens_off_the_business_surface(string? scope, bool business, bool supplier)
    {
        Assert.Equal((business, supplier), (AuthScopes.AllowsBusiness(scope), AuthScopes.AllowsSupplier(scope)));
    }

    [Theory]
    [InlineData(OnlineOrderStatuses.New, OnlineOrderStatuses.Accepted, true)]
    [InlineData(OnlineOrderStatuses.Accepted, OnlineOrderStatuses.Ready, true)]
    [InlineData(OnlineOrderStatuses.Ready, OnlineOrderStatuses.Done, true)]
    [InlineData(OnlineOrderStatuses.New, OnlineOrderStatuses.Done, false)]
    [InlineData(OnlineOrderStatuses.Done, OnlineOrderStatuses.Declined, false)]
    public void Online_orders_move_forward_one_step_at_a_time(string from, string to, bool allowed)
    {
        Assert.Equal(allowed, OnlineOrderStatuses.CanStoreTransition(from, to));
    }

    [Theory]
    [InlineData("93 123 4567", "992931234567")]
    [InlineData("8 93 123 4567", "992931234567")]
    [InlineData("+992 (93) 123-45-67", "992931234567")]
    [InlineData(" ", "")]
    public void MobiSearchRules_normalize_local_phone_numbers(string phone, string expected)
    {
        Assert.Equal(expected, MobiSearchRules.NormalizePhone(phone));
    }

    [Fact]
    public void MobiSearchRules_measure_distance_and_check_coordinates()
    {
        Assert.Equal(111.19, MobiSearchRules.DistanceKm(38.5, 68.7, 39.5, 68.7), 2);
        Assert.Equal((true, false, false), (MobiSearchRules.IsValidCoordinate(-90, 180), MobiSearchRules.IsValidCoordinate(91, 0), MobiSearchRules.IsValidCoordinate(double.NaN, 0)));
        Assert.Equal((true, false), (MarketplaceOrderStatuses.CanResolve(MarketplaceOrderStatuses.Requested), ExternalOrderStatuses.CanDeliver(ExternalOrderStatuses.Cancelled)));
    }
}
