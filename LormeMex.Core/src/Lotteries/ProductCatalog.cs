/*
 * Lists products from all lotteries that have at least one raffle and fit the requested category,
 * sorted by Order with a missing Order treated as 0.
 */
namespace LormeMex.Core.Lotteries;

public static class ProductCatalog
{
    public static IReadOnlyList<Product> VisibleProducts(IEnumerable<Lottery> lotteries, ProductCategory category) =>
        lotteries.SelectMany(static lottery => lottery.Products)
            .Where(product => product.Raffles.Count > 0 && Matches(product, category))
            .OrderBy(static product => product.Order ?? 0)
            .ToList();

    public static ProductCategory CategoryOf(Product product) =>
        product.IsAnimal ? ProductCategory.Animal : ProductCategory.Lottery;

    /// <summary>
    /// ProductCategory.None acts as no filter, so it matches every product.
    /// </summary>
    private static bool Matches(Product product, ProductCategory category) =>
        category == ProductCategory.None || CategoryOf(product) == category;
}
