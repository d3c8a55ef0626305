/*
 * Holds a list of lottery numbers, empty by default.
 */
namespace LormeMex.Core.Lotteries;

public sealed class NumberSet
{
    public List<LotteryNumber> Numbers { get; set; } = [];
}
