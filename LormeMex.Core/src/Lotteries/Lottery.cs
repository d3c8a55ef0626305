/*
 * A lottery with an id, a name and its products.
 */
namespace LormeMex.Core.Lotteries;

public sealed class Lottery
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public List<Product> Products { get; set; } = [];
}
