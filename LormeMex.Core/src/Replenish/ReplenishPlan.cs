/*
 * Turns an existing ticket's detail lines into editable lines that can be moved to another raffle
 * and amount among the given products, then added as bets to a sales ticket. TargetsFor offers,
 * for each product, only the raffles whose modality fits the source bet, and ApplyBulkChange edits
 * all lines of one source raffle. AddTo validates every line before adding any of them. Modalities
 * 1 and 2 count as lottery, and 3 and 4 as animal.
 */
using LormeMex.Core.Lotteries;
using LormeMex.Core.Sales;
using LormeMex.Core.Tickets;

namespace LormeMex.Core.Replenish;

public sealed class ReplenishPlan
{
    private const int AnimalTripleModality = 3;
    private const int AnimalWildcardModality = 4;
    private readonly IReadOnlyList<Product> products;

    public ReplenishPlan(IEnumerable<TicketDetailLine> lines, IReadOnlyList<Product> products)
    {
        this.products = products;
        Lines = lines.Select(static line => new ReplenishLine(line)).ToList();
    }

    public IReadOnlyList<ReplenishLine> Lines { get; }

    /// <summary>
    /// One entry per distinct source raffle, in first-seen order, named from its first line.
    /// </summary>
    public IReadOnlyList<(int RaffleId, string RaffleName)> SourceRaffles =>
        Lines.GroupBy(static line => line.Source.RaffleId)
            .Select(static group => (group.Key, group.First().Source.RaffleName))
            .ToList();

    public IReadOnlyList<ReplenishTargetGroup> TargetsFor(ReplenishLine line) =>
        products.Select(product => new ReplenishTargetGroup(product, ValidRaffles(line.Source, product))).Where(static group => group.Raffles.Count > 0).ToList();

    public IReadOnlyList<ReplenishTargetGroup> TargetsForRaffle(int sourceRaffleId)
    {
        var line = Lines.FirstOrDefault(candidate => candidate.Source.RaffleId == sourceRaffleId);
        // Targets come from the first line of that raffle; an unknown id gives an empty list.
        return line is null ? [] : TargetsFor(line);
    }

    public void ApplyBulkChange(int sourceRaffleId, int targetRaffleId, decimal amount)
    {
        foreach (var line in Lines.Where(candidate => candidate.Source.RaffleId == sourceRaffleId))
        {
            // A target of 0 or a non-positive amount leaves that field unchanged, so either one
            // can be changed alone.
            if (targetRaffleId != 0)
                line.TargetRaffleId = targetRaffleId;
            if (amount > 0)
                line.Amount = amount;
        }
    }

    public SalesValidationError? AddTo(SalesTicket ticket)
    {
        foreach (var line in Lines)
        {
            // Lines whose raffle is not found skip validation but are still added below.
            var raffle = FindRaffle(line.EffectiveRaffleId);
            if (raffle is null) continue;
            // Only an explicit false blocks the bet; a null flag allows it.
            if (line.Source.Number.Length == PlayGenerators.TerminalLength && raffle.SalesTerminal == false)
                return new SalesValidationError("Este sorteo no permite jugar terminales.", raffle.ShortName);
            if (line.Source.Number.Length == PlayGenerators.TripleLength && raffle.SalesTriple == false)
                return new SalesValidationError("Este sorteo no permite jugar triples.", raffle.ShortName);
        }

        foreach (var line in Lines)
        {
            // Names fall back to the source raffle name when the original raffle is kept or the
            // target is not found.
            var target = line.TargetRaffleId == ReplenishLine.KeepOriginalRaffle ? null : FindRaffle(line.TargetRaffleId);
            ticket.AddReplenishedBet(
                line.EffectiveRaffleId,
                target?.ShortName ?? line.Source.RaffleName,
                target?.Name ?? line.Source.RaffleName,
                line.Source.Number,
                line.DisplayName,
                line.Source.Wildcard ?? string.Empty,
                line.Source.WildcardName ?? string.Empty,
                line.Amount,
                line.Source.Modality);
        }

        return null;
    }

    /// <summary>
    /// E.g. (3, 1) gives 3 and (4, 2) gives 4, while any other pair, such as (3, 2), gives the
    /// raffle's modality, here 2.
    /// </summary>
    public static int VirtualModality(int productModality, int raffleModality) =>
        productModality == AnimalTripleModality && raffleModality == 1
            ? AnimalTripleModality
            : productModality == AnimalWildcardModality && raffleModality == 2 ? AnimalWildcardModality : raffleModality;

    private IReadOnlyList<Raffle> ValidRaffles(TicketDetailLine source, Product target)
    {
        // Prefers the current product's modality, then the line's stored product modality, then
        // its bet modality.
        var sourceProductModality = source.ProductId is { } productId
            ? products.FirstOrDefault(product => product.Id == productId)?.Modality ?? source.ProductModality ?? source.Modality
            : source.ProductModality ?? source.Modality;
        var exactProduct = source.ProductId == target.Id;
        if (IsAnimalModality(sourceProductModality))
        {
            // Animal bets stay on their own product, or go to any animal product if the source
            // product is unknown; lottery bets go only to lottery products.
            if (source.ProductId is not null && !exactProduct || !IsAnimalModality(target.Modality))
                return [];
        }
        else if (IsLotteryModality(sourceProductModality) && !IsLotteryModality(target.Modality))
        {
            return [];
        }

        var betModality = VirtualModality(exactProduct ? target.Modality : sourceProductModality, source.Modality);
        // E.g. for the same animal product with modality 3, a modality-1 bet gives 3, which
        // matches only that product's modality-1 raffles.
        return target.Raffles.Where(raffle => VirtualModality(target.Modality, raffle.Modality) == betModality).ToList();
    }

    private Raffle? FindRaffle(int raffleId) =>
        products.SelectMany(static product => product.Raffles).FirstOrDefault(raffle => raffle.Id == raffleId);

    private static bool IsAnimalModality(int modality) =>
        modality is AnimalTripleModality or AnimalWildcardModality;

    private static bool IsLotteryModality(int modality) =>
        modality is 1 or 2;
}

/// <summary>
/// Pairs a product with the raffles a line may move to.
/// </summary>
public sealed class ReplenishTargetGroup
{
    public ReplenishTargetGroup(Product product, IReadOnlyList<Raffle> raffles)
    {
        Product = product;
        Raffles = raffles;
    }

    public Product Product { get; }
    public IReadOnlyList<Raffle> Raffles { get; }
}
