/*
 * Removes every raffle with the given id from all products of all given lotteries, returning true
 * if at least one was removed.
 */
namespace LormeMex.Core.Lotteries;

public static class LotteryCatalog
{
    public static bool RemoveRaffle(IEnumerable<Lottery> lotteries, int raffleId)
    {
        var removed = false;
        foreach (var lottery in lotteries)
            foreach (var product in lottery.Products)
                removed |= product.Raffles.RemoveAll(raffle => raffle.Id == raffleId) > 0;

        return removed;
    }
}
