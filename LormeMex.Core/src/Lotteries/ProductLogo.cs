/*
 * A product's logo, carrying an optional image URL.
 */
namespace LormeMex.Core.Lotteries;

public sealed class ProductLogo
{
    public string? Url { get; set; }
}
