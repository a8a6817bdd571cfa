/*
 * Picks a display category for a product and filters products by category. A category stored on
 * the product wins; otherwise a keyword guess over the name and manufacturer decides. The filter
 * calls that same guess, so a product is listed under the category it displays. The class also
 * builds the short thumbnail text shown in place of an image.
 */
using LandeVio.Domain.Inventory;

namespace LandeVio.Application.ProductPresentation;

public static class ProductPresentationService
{
    public const string AllCategory = "Все товары";
    public const string FoodCategory = "Продукты";
    public const string DrinksCategory = "Напитки";
    public const string HouseholdCategory = "Хозтовары";
    public const string HygieneCategory = "Гигиена";
    public const string CosmeticsCategory = "Косметика";
    public const string ClothingCategory = "Одежда";
    public const string ElectronicsCategory = "Электроника";
    public const string OtherCategory = "Прочее";
    public const string FavoritesCategory = "Избранное";

    /// <summary>
    /// Order of the tab list: All comes first and Favorites last, and these two are filters rather
    /// than values the keyword guess returns.
    /// </summary>
    public static IReadOnlyList<string> Categories { get; } =
    [
        AllCategory,
        FoodCategory,
        DrinksCategory,
        HouseholdCategory,
        HygieneCategory,
        CosmeticsCategory,
        ClothingCategory,
        ElectronicsCategory,
        OtherCategory,
        FavoritesCategory
    ];

    public static string CategoryFor(Product product)
    {
        if (!string.IsNullOrWhiteSpace(product.Category))
        {
            return product.Category;
        }

        // Lowercased because the keywords are lowercase and matching is an ordinal substring test;
        // the keywords are word stems, so inflected forms of a word still match.
        var value = (product.NameRu + " " + product.Manufacturer).ToLowerInvariant();
        // Checks run in this order and the first hit wins, so a name holding both a drinks keyword
        // and a food keyword lands in drinks.
        if (ContainsAny(value, "сок", "вода", "напиток", "чай", "кофе", "лимонад", "молоко"))
        {
            return DrinksCategory;
        }

        if (ContainsAny(value, "хлеб", "сыр", "масло", "мука", "рис", "сахар", "конфет", "шоколад", "печень"))
        {
            return FoodCategory;
        }

        if (ContainsAny(value, "шампун", "мыло", "паста", "гигиен", "салфет", "порош"))
        {
            return HygieneCategory;
        }

        if (ContainsAny(value, "крем", "лосьон", "космет", "маска", "духи", "парфюм"))
        {
            return CosmeticsCategory;
        }

        if (ContainsAny(value, "футболк", "рубашк", "брюк", "куртк", "обувь", "носк", "плать"))
        {
            return ClothingCategory;
        }

        if (ContainsAny(value, "кабель", "зарядк", "наушник", "телефон", "батарейк", "лампа"))
        {
            return ElectronicsCategory;
        }

        return OtherCategory;
    }

    public static bool Matches(Product product, string category)
    {
        // Empty or All shows every product; Favorites uses the product's flag instead of its
        // category.
        if (string.IsNullOrEmpty(category) || category == AllCategory)
        {
            return true;
        }

        if (category == FavoritesCategory)
        {
            return product.IsFavorite;
        }

        return CategoryFor(product) == category;
    }

    public static string ThumbnailTextFor(Product product)
    {
        var value = product.NameRu.Trim();
        // Takes the first two characters of the trimmed name in upper case, or one if the name is
        // a single character, and ST when the name is blank.
        return value.Length == 0
            ? "ST"
            : value[..Math.Min(2, value.Length)].ToUpperInvariant();
    }

    private static bool ContainsAny(string value, params string[] needles)
    {
        return needles.Any(value.Contains);
    }
}
