using LandeVio.Application.Catalog;
using LandeVio.Application.Chat;
using LandeVio.Application.Erp;
using LandeVio.Application.ProductPresentation;
using LandeVio.Domain;

namespace LandeVio.Tests.Catalog;

public sealed class CatalogTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), $"landevio-files-{Guid.NewGuid():N}");

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    [Theory]
    [InlineData("  Тормозной   Диск\tBOSCH ", "тормозной диск bosch")]
    [InlineData(" \t", "")]
    [InlineData(null, "")]
    public void CatalogNormalization_folds_case_and_whitespace(string? name, string expected)
    {
        Assert.Equal(expected, CatalogNormalization.Normalize(name));
    }

    [Theory]
    [InlineData("Сок яблочный", null, null, ProductPresentationService.DrinksCategory)]
    [InlineData("Шоколад молочный", null, null, ProductPresentationService.FoodCategory)]
    [InlineData("Шампунь", null, null, ProductPresentationService.HygieneCategory)]
    [InlineData("Крем для рук", null, null, ProductPresentationService.CosmeticsCategory)]
    [InlineData("Носки мужские", null, null, ProductPresentationService.ClothingCategory)]
    [InlineData("Кабель USB", null, null, ProductPresentationService.ElectronicsCategory)]
    [InlineData("Гвоздь", null, null, ProductPresentationService.OtherCategory)]
    [InlineData("Гвоздь", "Чайная фабрика", null, ProductPresentationService.DrinksCategory)]
    [InlineData("Сок", null, "Акция", "Акция")]
    public void ProductPresentation_puts_products_in_their_category(string name, string? manufacturer, string? category, string expected)
    {
        var product = T.Product(name) with { Manufacturer = manufacturer, Category = category };

        Assert.Equal(expected, ProductPresentationService.CategoryFor(product));
        Assert.True(ProductPresentationService.Matches(product, expected));
        Assert.True(ProductPresentationService.Matches(product, ProductPresentationService.AllCategory));
    }

    [Fact]
    public void ProductPresentation_filters_favorites_and_draws_thumbnail_letters()
    {
        var milk = T.Product("молоко");

        Assert.False(ProductPresentationService.Matches(milk, ProductPresentationService.FavoritesCategory));
        Assert.True(ProductPresentationService.Matches(milk with { IsFavorite = true }, ProductPresentationService.FavoritesCategory));
        Assert.Equal(("МО", "Я", "ST"), (ProductPresentationService.ThumbnailTextFor(milk), ProductPresentationService.ThumbnailTextFor(T.Product(" я ")), ProductPresentationService.ThumbnailTextFor(T.Product("  "))));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("   ")]
    [InlineData("long")]
    public void ChatPolicy_refuses_empty_or_overlong_messages(string? body)
    {
        var text = body == "long" ? new string('а', ChatPolicy.MaxBodyLength + 1) : body;

        Assert.Throws<LandeVioDomainException>(() => ChatPolicy.NormalizeBody(text));
        Assert.Throws<LandeVioDomainException>(() => ChatPolicy.NormalizeTitle(body == "long" ? new string('а', ChatPolicy.MaxTitleLength + 1) : body));
    }

    [Fact]
    public void ChatPolicy_trims_messages_counts_unread_and_previews()
    {
        var id = Guid.Parse("00000000-0000-0000-0000-00000000000a");

        Assert.Equal("Салом", ChatPolicy.NormalizeBody("  Салом "));
        Assert.Equal((3, 0, 10), (ChatPolicy.ComputeUnread(10, 7), ChatPolicy.ComputeUnread(5, 9), ChatPolicy.ComputeUnread(10, -4)));
        Assert.Equal((50, 200, 1, 0L), (ChatPolicy.ClampPageSize(null), ChatPolicy.ClampPageSize(1000), ChatPolicy.ClampPageSize(0), ChatPolicy.ClampReadSeq(-1)));
        Assert.Equal(new string('б', 120) + "…", ChatPolicy.BuildPreview(" " + new string('б', 130)));
        Assert.Equal(("user:0000000000000000000000000000000a", "supplier:0000000000000000000000000000000a"), (ChatPolicy.UserParticipantKey(id), ChatPolicy.SupplierParticipantKey(id)));
    }

    [Fact]
    public async Task ProductImageStorage_saves_overwrites_and_deletes_one_image_per_product()
    {
        var images = new ProductImageStorage(_root);
        Guid business = Guid.NewGuid(), product = Guid.NewGuid();

        await images.SaveAsync(business, product, [1, 2], CancellationToken.None);
        await images.SaveAsync(business, product, [3], CancellationToken.None);

        Assert.Equal(Path.Combine(_root, business.ToString("N"), "products", $"{product:N}.jpg"), images.TryGetPath(business, product));
        Assert.Equal([3], await File.ReadAllBytesAsync(images.TryGetPath(business, product)!));
        images.TryDelete(business, product);
        images.TryDelete(business, product);
        Assert.False(images.Exists(business, product));
    }

    [Fact]
    public async Task ProofPhotoStorage_removes_the_task_folder_with_its_last_photo()
    {
        var photos = new ProofPhotoStorage(_root);
        Guid business = Guid.NewGuid(), task = Guid.NewGuid(), first = Guid.NewGuid(), second = Guid.NewGuid();
        await photos.SaveAsync(business, task, first, [1], CancellationToken.None);
        await photos.SaveAsync(business, task, second, [2], CancellationToken.None);
        var folder = Path.GetDirectoryName(photos.TryGetPath(business, task, first))!;

        photos.TryDelete(business, task, first);
        Assert.True(Directory.Exists(folder) && photos.Exists(business, task, second) && !photos.Exists(business, task, first));
        photos.TryDelete(business, task, second);
        Assert.False(Directory.Exists(folder));
        Assert.True(Directory.Exists(Path.Combine(_root, business.ToString("N"))));
    }
}
