/*
 * A selectable number with a string id, a name and an optional image.
 */
namespace LormeMex.Core.Lotteries;

public sealed class LotteryNumber
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Img { get; set; }
}
