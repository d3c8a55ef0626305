/*
 * Tests ReplenishPlan, which takes the lines of an earlier ticket and a product catalogue. For
 * each line it offers the raffles the line may move to. Lines can be moved or re-priced in bulk by
 * source raffle, and the whole plan is then copied into a SalesTicket. The plan copies all lines
 * or none.
 */
using LormeMex.Core.Lotteries;
using LormeMex.Core.Replenish;
using LormeMex.Core.Sales;
using LormeMex.Core.Tickets;
using Xunit;

namespace LormeMex.Tests.Core;

public class ReplenishPlanTests
{
    /// <summary>
    /// Raffle 11 forbids terminals, which the AddTo test relies on. Its short name T4 becomes the
    /// title of the refusal.
    /// </summary>
    private static readonly Product Triples = new()
    {
        Id = 1, Modality = 1,
        Raffles = [new Raffle { Id = 10, Name = "Triple 1PM", ShortName = "T1", Modality = 1 }, new Raffle { Id = 11, Name = "Triple 4PM", ShortName = "T4", Modality = 1, SalesTerminal = false }]
    };
    private static readonly Product Stylized = new() { Id = 2, Modality = 2, Raffles = [new Raffle { Id = 20, Modality = 2 }] };
    /// <summary>
    /// The two animal products share modality 3, so the test can show that an animal line gets
    /// targets only in its own product.
    /// </summary>
    private static readonly Product Animals = new() { Id = 3, Modality = 3, Raffles = [new Raffle { Id = 30, Modality = 1 }] };
    private static readonly Product OtherAnimals = new() { Id = 4, Modality = 3, Raffles = [new Raffle { Id = 40, Modality = 1 }] };
    private static readonly Product[] Catalogue = [Triples, Stylized, Animals, OtherAnimals];

    /// <summary>
    /// Every line has amount 5. Number "05" gets the name LEON, which the ticket later shows in
    /// place of the number.
    /// </summary>
    private static TicketDetailLine Line(int raffleId, string number, int modality, int? productId) =>
        new() { RaffleId = raffleId, RaffleName = "R" + raffleId, Number = number, Amount = 5, Modality = modality, ProductId = productId, NumberName = number == "05" ? "LEON" : null };

    [Fact]
    public void TargetsKeepTheKindOfPlayAndAnimalsStayInTheirProduct()
    {
        var plan = new ReplenishPlan([Line(10, "123", 1, 1), Line(30, "05", 3, 3)], Catalogue);

        Assert.Equal([1], plan.TargetsFor(plan.Lines[0]).Select(group => group.Product.Id));
        Assert.Equal([3], plan.TargetsFor(plan.Lines[1]).Select(group => group.Product.Id));
        Assert.Empty(plan.TargetsForRaffle(99));
        // A line whose product 5 is not in the catalogue gets no targets, just like the unknown
        // raffle 99.
        var gone = new ReplenishPlan([new TicketDetailLine { RaffleId = 50, Number = "05", Modality = 1, ProductId = 5, ProductModality = 3 }], Catalogue);
        Assert.Empty(gone.TargetsFor(gone.Lines[0]));
        Assert.Equal([(10, "R10"), (30, "R30")], plan.SourceRaffles);
    }

    [Fact]
    public void BulkChangeAppliesATargetOrAnAmountAlone()
    {
        var plan = new ReplenishPlan([Line(10, "123", 1, 1), Line(10, "45", 1, 1), Line(30, "05", 3, 3)], Catalogue);

        plan.ApplyBulkChange(10, 0, 8);
        plan.ApplyBulkChange(10, 11, 0);

        Assert.All(plan.Lines.Take(2), line => Assert.Equal((11, 8m), (line.EffectiveRaffleId, line.Amount)));
        Assert.Equal((30, 5m), (plan.Lines[2].EffectiveRaffleId, plan.Lines[2].Amount));
    }

    [Fact]
    public void AddToRefusesTheWholePlanWhenATargetForbidsThePlayAndOtherwiseAddsEveryLine()
    {
        var plan = new ReplenishPlan([Line(10, "123", 1, 1), Line(10, "45", 1, 1), Line(30, "05", 3, 3)], Catalogue);
        var ticket = new SalesTicket();
        plan.ApplyBulkChange(10, 11, 0);

        // "45" is a two-digit terminal and its target, raffle 11, forbids terminals. So the whole
        // plan is refused and even "123" is not added.
        var refused = plan.AddTo(ticket);
        Assert.Equal(("Este sorteo no permite jugar terminales.", "T4"), (refused!.Message, refused.Title));
        Assert.True(ticket.IsEmpty);

        // Moving "45" back to its own raffle lets AddTo succeed. The ticket lists the lines newest
        // first, and a line kept in raffle 10 shows the line's own name R10 as its short name.
        plan.Lines[1].TargetRaffleId = ReplenishLine.KeepOriginalRaffle;
        Assert.Null(plan.AddTo(ticket));
        Assert.Equal(["LEON", "45", "123"], ticket.Lines.Select(line => line.DisplayName));
        Assert.Equal(("T4", "R10"), (ticket.Lines[2].RaffleShortName, ticket.Lines[1].RaffleShortName));
    }

    [Fact]
    public void VirtualModalityMapsAnimalPlaysOnly()
    {
        // Traced cases: with the first argument 3 and the second 1 the result is 3, with 4 and 2
        // it is 4, and with 3 and 2 it is 2.
        Assert.Equal((3, 4, 2), (ReplenishPlan.VirtualModality(3, 1), ReplenishPlan.VirtualModality(4, 2), ReplenishPlan.VirtualModality(3, 2)));
    }
}
