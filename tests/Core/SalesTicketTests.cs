/*
 * Tests SalesTicket, the sale being built. Each add or change method returns null on success, or a
 * message with Title and Message on refusal, and a refused call leaves the ticket unchanged. New
 * lines go to the front of Lines. Lottery bets with the same raffle, number and wildcard add up
 * into one line, while animal picks never merge. The file also checks the order of validation
 * before processing, and when SaleRequest reuses its id.
 */
using LormeMex.Core.Currencies;
using LormeMex.Core.Lotteries;
using LormeMex.Core.Sales;
using Xunit;

namespace LormeMex.Tests.Core;

public class SalesTicketTests
{
    /// <summary>
    /// The later asserts show the order of the limits: lottery minimum, animal minimum, ticket
    /// minimum, then the currency code.
    /// </summary>
    private static readonly BetMinimums NoMinimums = new(0, 0, 0, "VES");
    private static readonly Raffle Triples = new() { Id = 1, Name = "Triple 1PM", ShortName = "T1", Modality = 1 };
    private static readonly Raffle Stylized = new() { Id = 2, Name = "Signo 1PM", ShortName = "S1", Modality = 2 };
    private static readonly LotteryNumber[] NoWildcards = [];

    [Fact]
    public void LotteryBetsAreCheckedWildcardThenAmountThenRafflesThenNumbers()
    {
        var ticket = new SalesTicket();
        // The checks come in a fixed order. A stylized raffle without a wildcard fails before the
        // amount is looked at. In "1.4567" neither piece has two or three digits.
        Assert.Equal("Debe seleccionar al menos un comodin.", ticket.AddLotteryBets([Stylized], "123", 0, NoWildcards, NoMinimums)!.Message);
        Assert.Equal("Debe ingresar monto.", ticket.AddLotteryBets([Triples], "123", 0, NoWildcards, NoMinimums)!.Message);
        Assert.StartsWith("El monto minimo de la jugada es de: 5", ticket.AddLotteryBets([Triples], "123", 4, NoWildcards, new BetMinimums(5, 0, 0, "VES"))!.Message);
        Assert.Equal("No hay sorteos seleccionados", ticket.AddLotteryBets([], "123", 5, NoWildcards, NoMinimums)!.Message);
        Assert.Equal("Ingrese al menos un número de 2 o 3 cifras.", ticket.AddLotteryBets([Triples], "1.4567", 5, NoWildcards, NoMinimums)!.Message);
        Assert.True(ticket.IsEmpty);
    }

    [Fact]
    public void ARaffleThatRefusesTriplesOrTerminalsLeavesTheTicketUnchanged()
    {
        var ticket = new SalesTicket();
        var noTriples = new Raffle { Id = 3, Name = "Sin triples", Modality = 1, SalesTriple = false };
        var noTerminals = new Raffle { Id = 4, Name = "Sin terminales", Modality = 1, SalesTerminal = false };

        // Triples accepts the triple but noTriples refuses it, so nothing is added. A raffle
        // without a short name is named in the title by its Name.
        var triple = ticket.AddLotteryBets([Triples, noTriples], "123", 5, NoWildcards, NoMinimums);
        var terminal = ticket.AddLotteryBets([noTerminals], "12", 5, NoWildcards, NoMinimums);

        Assert.Equal(("Este sorteo no permite jugar triples.", "Sin triples"), (triple!.Message, triple.Title));
        Assert.Equal("Este sorteo no permite jugar terminales.", terminal!.Message);
        Assert.True(ticket.IsEmpty);
    }

    [Fact]
    public void TheSameRaffleAndNumberAccumulateIntoOneLine()
    {
        var ticket = new SalesTicket();
        // The second "12" adds 3 to the first, giving 8, and Available follows the amount. "34" is
        // the newest line, so it sits at index 0, and the total is 8 + 3 = 11.
        ticket.AddLotteryBets([Triples], "12", 5, NoWildcards, NoMinimums);
        ticket.AddLotteryBets([Triples], "12.34", 3, NoWildcards, NoMinimums);

        Assert.Equal(2, ticket.Lines.Count);
        var twelve = ticket.Lines.Single(line => line.Number == "12");
        Assert.Equal((8m, 8m), (twelve.Amount, twelve.Available));
        Assert.Equal("34", ticket.Lines[0].Number);
        Assert.Equal(11m, ticket.Total);
    }

    [Fact]
    public void AStylizedRaffleGetsALinePerWildcardAndNumber()
    {
        var ticket = new SalesTicket();
        LotteryNumber[] wildcards = [new() { Id = "1", Name = "ARI" }, new() { Id = "2", Name = "TAU" }];

        // Two numbers times two wildcards give four stylized lines. The triple raffle gets plain
        // lines with an empty wildcard. The second call only raises 123/ARI from 2 to 4.
        ticket.AddLotteryBets([Stylized, Triples], "123.456", 2, wildcards, NoMinimums);
        ticket.AddLotteryBets([Stylized], "123", 2, [wildcards[0]], NoMinimums);

        Assert.Equal(4, ticket.Lines.Count(line => line.RaffleId == Stylized.Id));
        Assert.Equal(2, ticket.Lines.Count(line => line.RaffleId == Triples.Id && line.WildcardId == string.Empty));
        Assert.Equal(4m, ticket.Lines.Single(line => line.RaffleId == Stylized.Id && line.Number == "123" && line.WildcardId == "1").Amount);
    }

    [Fact]
    public void AnimalPicksAreNeverMergedAndKeepTheProductModality()
    {
        var ticket = new SalesTicket();
        var animalRaffle = new Raffle { Id = 9, Name = "Lotto 9AM", ShortName = "L9", Modality = 1 };
        LotteryNumber[] animals = [new() { Id = "0", Name = "DELFIN" }, new() { Id = "1", Name = "CARNERO" }];

        Assert.Equal("Seleccione al menos un animalito.", ticket.AddAnimalBets([animalRaffle], 3, [], 5, NoMinimums)!.Message);
        // The animal minimum 10 is checked against the amount 5. The last two calls add three
        // separate lines, and the newest, DELFIN, is first.
        Assert.StartsWith("Monto mínimo: 10 VES", ticket.AddAnimalBets([animalRaffle], 3, animals, 5, new BetMinimums(0, 10, 0, "VES"))!.Message);
        ticket.AddAnimalBets([animalRaffle], 3, animals, 5, NoMinimums);
        ticket.AddAnimalBets([animalRaffle], 3, [animals[0]], 5, NoMinimums);

        Assert.Equal(3, ticket.Lines.Count);
        Assert.All(ticket.Lines, line => Assert.True(line.IsAnimal));
        Assert.Equal("DELFIN", ticket.Lines[0].DisplayName);
    }

    [Fact]
    public void TerminalsAreAddedOncePerTripleEndingAndRefusedWhereTheRaffleForbidsThem()
    {
        var ticket = new SalesTicket();
        // After AddTerminals the lines, oldest first, are 145, 245, 12, 45. The ending 45 is
        // shared by two triples but is added once, at amount 5, and the existing "12" line is left
        // alone.
        ticket.AddLotteryBets([Triples], "145.245.12", 5, NoWildcards, NoMinimums);

        Assert.Null(ticket.AddTerminals(0, id => Triples));
        Assert.Equal(["145", "245", "12", "45"], ticket.Lines.Select(line => line.Number).Reverse());
        Assert.Equal(5m, ticket.Lines[0].Amount);

        // The resolver returns a raffle that forbids terminals, so the call is refused and the
        // ticket stays at four lines.
        var refused = ticket.AddTerminals(1, id => new Raffle { Id = id, Name = "X", SalesTerminal = false });
        Assert.Equal("Este sorteo no permite jugar terminales.", refused!.Message);
        Assert.Equal(4, ticket.Lines.Count);
    }

    [Fact]
    public void MarkedAmountChangeNeedsMarksAnAmountOfOneAndTheMinimum()
    {
        var ticket = new SalesTicket();
        ticket.AddLotteryBets([Triples], "12.34", 5, NoWildcards, NoMinimums);
        // Only a line that is marked can be changed. With no marks the call returns the warning
        // and changes nothing.
        Assert.Equal("¡Atención!", ticket.ChangeMarkedAmount(7, NoMinimums)!.Title);

        ticket.ToggleMark(ticket.Lines[0]);
        // Availability is matched by line Index. Here it sets the marked line's Available to 1.
        ticket.ApplyAvailability([new SaleAvailability { Index = ticket.Lines[0].Index, Available = 1 }]);
        // An amount below 1 is refused as missing, and 2 is below the lottery minimum 3. Then 7
        // succeeds: it updates Amount and Available, clears the mark, and leaves the unmarked line
        // at 5.
        Assert.Equal("El monto es obligatorio", ticket.ChangeMarkedAmount(0.5m, NoMinimums)!.Message);
        Assert.Equal("Monto no permitido", ticket.ChangeMarkedAmount(2, new BetMinimums(3, 0, 0, "VES"))!.Title);
        Assert.Null(ticket.ChangeMarkedAmount(7, NoMinimums));

        Assert.Equal((7m, 7m, false), (ticket.Lines[0].Amount, ticket.Lines[0].Available, ticket.Lines[0].IsMarkedForChange));
        Assert.Equal(5m, ticket.Lines[1].Amount);
    }

    [Fact]
    public void ProcessingChecksEmptinessThenTicketMinimumThenTheNewestLineBelowItsMinimum()
    {
        var ticket = new SalesTicket();
        Assert.Equal("Ticket Vacío", ticket.ValidateForProcessing(NoMinimums)!.Title);

        ticket.AddLotteryBets([Triples], "12", 2, NoWildcards, NoMinimums);
        ticket.AddAnimalBets([Triples], 3, [new LotteryNumber { Id = "5", Name = "LEON" }], 3, NoMinimums);

        // The lottery line is 2 and the animal line is 3, so the ticket total of 5 misses the
        // ticket minimum 10 first. Next the newest line, the animal one, is checked against 4.
        // Only then is the lottery line checked against 3.
        Assert.Equal("El monto mínimo por ticket es de 10.00 VES.", ticket.ValidateForProcessing(new BetMinimums(0, 0, 10, "VES"))!.Message);
        Assert.Equal("La jugada mínima para animalitos es de 4.00 VES.", ticket.ValidateForProcessing(new BetMinimums(3, 4, 5, "VES"))!.Message);
        Assert.Equal("La jugada mínima para loterías es de 3.00 VES.", ticket.ValidateForProcessing(new BetMinimums(3, 1, 5, "VES"))!.Message);
        Assert.Null(ticket.ValidateForProcessing(new BetMinimums(2, 3, 5, "VES")));
    }

    [Fact]
    public void SaleRequestKeepsItsIdForTheSameContentAndCurrencyOnly()
    {
        var ticket = new SalesTicket();
        ticket.AddLotteryBets([Triples], "12", 5, NoWildcards, NoMinimums);
        var ves = new Currency(1, "VES");

        // The same ticket content in the same currency returns the same request. A different
        // currency, or a changed amount such as "12" going from 5 to 6, gets a new id.
        var first = SaleRequest.For(null, ticket, ves);
        Assert.Same(first, SaleRequest.For(first, ticket, ves));
        Assert.NotEqual(first.Id, SaleRequest.For(first, ticket, new Currency(2, "USD")).Id);

        ticket.AddLotteryBets([Triples], "12", 1, NoWildcards, NoMinimums);
        Assert.NotEqual(first.Id, SaleRequest.For(first, ticket, ves).Id);
    }
}
