/*
 * Runs each point-of-sale job end to end through the Core services: login, catalogue refresh,
 * selling, tickets, reports, bills and updates. Each test starts its own Office under await using,
 * so it is disposed when the test ends, logs in to get a session and lotteries, and then calls the
 * services that Office exposes. Rules that depend on time, such as raffles closing and prizes
 * becoming payable, are reached by moving office.Now forward. The totals asserted follow from the
 * stakes each test sells.
 */
using LormeMex.Core.Api;
using LormeMex.Core.Reports;
using LormeMex.Core.Sales;
using LormeMex.Core.Session;
using LormeMex.Core.Tickets;
using LormeMex.Core.Updates;
using Xunit;

namespace LormeMex.Tests.Jobs;

/// <summary>One test a job of the POS, through the Core services against the stand-in back office.</summary>
public class JobTests
{
    [Fact]
    public async Task LoginBindsTheDeviceAndLoadsTheOpenRaffles()
    {
        await using var office = await Office.StartAsync();
        var login = await office.LoginAsync();

        // Currencies[0] is VES, which later tests use as the sale currency.
        Assert.Equal((7, 1), (login.Session.UserId, login.Session.StructureId));
        Assert.Equal(["VES", "USD"], login.Session.Currencies.Select(currency => currency.Code));
        Assert.NotEmpty(login.Session.Alerts);
        var raffles = login.Lotteries.SelectMany(lottery => lottery.Products).SelectMany(product => product.Raffles).Select(raffle => raffle.Id).ToList();
        // Raffle 101 must be loaded while 402 must not.
        Assert.Contains(101, raffles);
        Assert.DoesNotContain(402, raffles);
    }

    [Fact]
    public async Task LoginRefusesAWrongPasswordAnInactiveUserAndASecondDevice()
    {
        await using var office = await Office.StartAsync();
        var wrong = await Assert.ThrowsAsync<SessionException>(() => office.Workflow.LoginAsync(Office.Email, "otra"));
        var inactive = await Assert.ThrowsAsync<SessionException>(() => office.Workflow.LoginAsync("caja2@lafortuna.test", "clave456"));
        // The device check needs a first successful login that binds this device; only after it
        // does a new client with an empty device store count as a second machine and get refused.
        await office.LoginAsync();
        using var otherMachine = new PriroriaApiClient(office.BaseUri);
        var device = await Assert.ThrowsAsync<SessionException>(() => Office.NewWorkflow(otherMachine, new Office.MemoryDeviceIdStore()).LoginAsync(Office.Email, Office.Password));

        Assert.Equal(
            [SessionFailureReason.InvalidCredentials, SessionFailureReason.InactiveUser, SessionFailureReason.DeviceNotAuthorized],
            new[] { wrong.Reason, inactive.Reason, device.Reason });
    }

    [Fact]
    public async Task RefreshDropsTheRafflesThatClosedSinceLogin()
    {
        await using var office = await Office.StartAsync();
        var login = await office.LoginAsync();
        // One hour later raffle 403 has left the catalogue while 404 remains, and RefreshAsync
        // must reflect that.
        office.Now = office.Now.AddHours(1);

        var lotteries = await office.Workflow.RefreshAsync(login.Session);

        var raffles = lotteries.SelectMany(lottery => lottery.Products).SelectMany(product => product.Raffles).Select(raffle => raffle.Id).ToList();
        Assert.DoesNotContain(403, raffles);
        Assert.Contains(404, raffles);
    }

    [Fact]
    public async Task ASaleCompletesAndItsResendGivesTheSameTicket()
    {
        await using var office = await Office.StartAsync();
        var login = await office.LoginAsync();
        var ticket = Office.TicketOf(login, "123.45", 10, 101);
        // Passing null builds a fresh request, whose id identifies the sale.
        var request = SaleRequest.For(null, ticket, login.Session.Currencies[0]);

        var sale = await office.SellAsync(login, ticket, request.Id);
        // Given the earlier request, For yields an id that the back office treats as the same
        // sale, so the resend returns the same ticket id and the sold list holds one ticket.
        var resend = await office.SellAsync(login, ticket, SaleRequest.For(request, ticket, login.Session.Currencies[0]).Id);

        Assert.Equal(SaleOutcome.Completed, sale.Outcome);
        // Two numbers at 10 each give the total of 20.00 in the first currency.
        Assert.Contains("Total: 20.00 VES", sale.TicketText);
        Assert.Equal((SaleOutcome.Completed, sale.TicketId), (resend.Outcome, resend.TicketId));
        Assert.Single(await office.Tickets.ListAsync(login.Session, TicketListKind.Sold, office.Today));
    }

    [Fact]
    public async Task ASaleCutDownIsSoldWithWhatIsLeftOnceConfirmed()
    {
        await using var office = await Office.StartAsync();
        var login = await office.LoginAsync();
        // Selling 80 of 777 first leaves only 20 available on raffle 102, so the 30 asked next is
        // cut down.
        await office.SellTripleAsync(login, "777", 80, 102);
        var ticket = Office.TicketOf(login, "777.888", 30, 102);

        var sale = await office.SellAsync(login, ticket);
        // The ticket is trimmed to the reported availability before confirming; confirmation
        // returns null on success, and the ticket then shows 777 at 20.00.
        ticket.ApplyAvailability(sale.Availability);

        Assert.Equal(SaleOutcome.Limited, sale.Outcome);
        Assert.Equal(20m, Assert.Single(sale.Availability).Available);
        Assert.Null(await office.Sales.ConfirmAsync(sale.TicketId!.Value));
        Assert.Contains("777 x 20.00", await office.Tickets.DetailAsync(sale.TicketId.Value));
        // With 80 plus 20 sold, nothing of 777 is left for a further 1.
        Assert.Equal(SaleOutcome.NoneAvailable, (await office.SellAsync(login, Office.TicketOf(login, "777", 1, 102))).Outcome);
    }

    [Fact]
    public async Task ASaleCutDownAndReversedGivesItsLimitBack()
    {
        await using var office = await Office.StartAsync();
        var login = await office.LoginAsync();
        await office.SellTripleAsync(login, "555", 90, 102);
        var limited = await office.SellAsync(login, Office.TicketOf(login, "555", 30, 102));

        // Reversing the cut-down sale gives its availability back: confirming it afterwards
        // returns a non-null result, and 10 more of 555 sells completely.
        await office.Sales.ReverseAsync(limited.TicketId!.Value);

        Assert.Equal(SaleOutcome.Limited, limited.Outcome);
        Assert.NotNull(await office.Sales.ConfirmAsync(limited.TicketId.Value));
        Assert.Equal(SaleOutcome.Completed, (await office.SellAsync(login, Office.TicketOf(login, "555", 10, 102))).Outcome);
    }

    [Fact]
    public async Task TheLastTicketIsTheStationsLastSaleAndNoneBeforeAny()
    {
        await using var office = await Office.StartAsync();
        var login = await office.LoginAsync();
        // Before any sale the station has no last ticket, and the call throws with EmptyResult.
        var none = await Assert.ThrowsAsync<PriroriaApiException>(() => office.Tickets.LastTicketAsync(login.Session));
        await office.SellTripleAsync(login, "111", 10, 101);
        var (ticketId, _) = await office.SellTripleAsync(login, "222", 10, 101);

        Assert.Equal(PriroriaErrorKind.EmptyResult, none.Kind);
        Assert.Contains("Ticket: " + ticketId, await office.Tickets.LastTicketAsync(login.Session));
    }

    [Fact]
    public async Task ADeletedTicketLeavesTheSoldListForTheDeletedOne()
    {
        await using var office = await Office.StartAsync();
        var login = await office.LoginAsync();
        var (ticketId, serial) = await office.SellTripleAsync(login, "321", 10, 102);
        // A serial that does not belong to the ticket is rejected; the real serial comes back from
        // SellTripleAsync.
        var wrongSerial = await Assert.ThrowsAsync<PriroriaApiException>(() => office.Tickets.FindForDeletionAsync(login.Session, ticketId.ToString(), "1"));

        var candidate = await office.Tickets.FindForDeletionAsync(login.Session, ticketId.ToString(), serial);

        Assert.Equal(PriroriaErrorKind.Rejected, wrongSerial.Kind);
        Assert.Contains("321 x 10.00", candidate.Text);
        // DeleteAsync returns null on success, and the ticket moves from the sold list to the
        // deleted list for the same day.
        Assert.Null(await office.Tickets.DeleteAsync(candidate));
        Assert.Empty(await office.Tickets.ListAsync(login.Session, TicketListKind.Sold, office.Today));
        Assert.Equal(ticketId, Assert.Single(await office.Tickets.ListAsync(login.Session, TicketListKind.Deleted, office.Today)).Id);
    }

    [Fact]
    public async Task AWinnerIsPaidOnceItsRaffleClosedAndALoserIsRefused()
    {
        await using var office = await Office.StartAsync();
        var login = await office.LoginAsync();
        var (winner, winnerSerial) = await office.SellTripleAsync(login, "123", 10, 101);
        var (loser, loserSerial) = await office.SellTripleAsync(login, "999", 10, 101);
        // Payment is rejected while the raffle is still open; after the clock moves three hours
        // on, 123 can be paid.
        var early = await Assert.ThrowsAsync<PriroriaApiException>(() => office.Tickets.FindForPaymentAsync(login.Session, winner.ToString(), winnerSerial));
        office.Now = office.Now.AddHours(3);

        var payment = await office.Tickets.FindForPaymentAsync(login.Session, winner.ToString(), winnerSerial);
        await office.Tickets.PayAsync(payment);

        Assert.Equal(PriroriaErrorKind.Rejected, early.Kind);
        Assert.Equal((6000m, "VES"), (payment.WinAmount, payment.Currency));
        await Assert.ThrowsAsync<PriroriaApiException>(() => office.Tickets.FindForPaymentAsync(login.Session, loser.ToString(), loserSerial));
        // A ticket already paid is refused a second payment, just as the losing 999 is refused.
        await Assert.ThrowsAsync<PriroriaApiException>(() => office.Tickets.FindForPaymentAsync(login.Session, winner.ToString(), winnerSerial));
    }

    [Fact]
    public async Task ReplenishLinesAreTheTicketsPlays()
    {
        await using var office = await Office.StartAsync();
        var login = await office.LoginAsync();
        var (ticketId, _) = await office.SellTripleAsync(login, "456", 10, 102);

        // Each play of the ticket becomes one line carrying the raffle, number, amount, and the
        // product's id and modality.
        var line = Assert.Single(await office.Tickets.ReplenishLinesAsync(ticketId.ToString()));

        Assert.Equal((102, "456", 10m, 1, 1), (line.RaffleId, line.Number, line.Amount, line.ProductId, line.ProductModality));
        // An unknown ticket id gives an empty list rather than an exception.
        Assert.Empty(await office.Tickets.ReplenishLinesAsync("999999"));
    }

    [Fact]
    public async Task WinnersAndResultsFollowTheClosedRaffles()
    {
        await using var office = await Office.StartAsync();
        var login = await office.LoginAsync();
        var (ticketId, _) = await office.SellTripleAsync(login, "123", 10, 101);
        await office.SellTripleAsync(login, "124", 10, 101);
        office.Now = office.Now.AddHours(3);

        // Only the ticket on 123 wins; 124 on the same raffle is not among the winners.
        var winner = Assert.Single(await office.Reports.WinnersAsync(login.Session, office.Today));
        var lotteries = await office.Reports.ResultsAsync(ModalityFilter.Lotteries, office.Today);
        var animals = await office.Reports.ResultsAsync(ModalityFilter.Animals, office.Today);

        Assert.Equal((ticketId, 6000m), (winner.Id, winner.TotalWin));
        Assert.Equal("123", lotteries.Data.Single(product => product.Id == 1).Raffles.Single(raffle => raffle.Name == "Triple Zulia 12:45 PM").Number);
        // Results filtered to Animals hold no product below modality 3.
        Assert.DoesNotContain(animals.Data, product => product.Modality < 3);
        Assert.Equal("5", animals.Data.Single().Raffles.Single(raffle => raffle.Name == "Lotto Activo 10AM").Number);
    }

    [Fact]
    public async Task SalesReportsSplitTriplesTerminalsAndAnimalsWithTheirCommissions()
    {
        await using var office = await Office.StartAsync();
        var login = await office.LoginAsync();
        await office.SellTripleAsync(login, "123.45", 10, 102);
        var animals = new SalesTicket();
        var animalRaffle = login.Lotteries.SelectMany(lottery => lottery.Products).Single(product => product.IsAnimal);
        // Adds one animal bet on raffle 403, checked against the session's minimums for the first
        // currency; the summary counts it as 5 of animal sales.
        animals.AddAnimalBets([animalRaffle.Raffles.Single(raffle => raffle.Id == 403)], 3, [animalRaffle.Numbers!.Numbers[5]], 5, BetMinimums.For(login.Session, login.Session.Currencies[0]));
        Assert.Equal(SaleOutcome.Completed, (await office.SellAsync(login, animals)).Outcome);

        var summary = (await office.Reports.SalesSummaryAsync(login.Session, office.Today, office.Today)).Data.Single(item => item.Currency == "VES");
        var detail = (await office.Reports.SalesDetailAsync(login.Session, office.Today, office.Today)).Data.Single(item => item.Currency == "VES");

        // The two numbers of 123.45 put 10 each into SalesTp and SalesTm, the animal bet gives
        // SalesAni of 5, and the back office works out both commissions.
        Assert.Equal(("VES", 10m, 10m, 5m, 1m, 0.6m), (summary.Currency, summary.Data.SalesTp, summary.Data.SalesTm, summary.Data.SalesAni, summary.Data.ComiTp, summary.Data.ComiAni));
        // The detail has one row per product in this order, and the animal product shows no
        // SalesTp.
        Assert.Equal([("Triple Zulia", 10m, 10m), ("Lotto Activo", 0m, 5m)], detail.Data.Select(product => (product.Name, product.SalesTp, product.SalesTm)));
    }

    [Fact]
    public async Task CloseBoxBalancesSalesCommissionPrizesAndBills()
    {
        await using var office = await Office.StartAsync();
        var login = await office.LoginAsync();
        // Sales come to 1 plus 99 = 100 in VES; the 1 on 123 wins and is paid once the clock has
        // moved past the close.
        var (winner, serial) = await office.SellTripleAsync(login, "123", 1, 101);
        await office.SellTripleAsync(login, "888", 99, 102);
        // The bill of 7 is filed under currency id 1, which ends up in the VES row.
        await office.Bills.AddAsync(login.Session, "Cafe", 7, 1);
        office.Now = office.Now.AddHours(3);
        await office.Tickets.PayAsync(await office.Tickets.FindForPaymentAsync(login.Session, winner.ToString(), serial));

        var report = await office.Reports.CloseBoxAsync(login.Session, office.Today, office.Today, ModalityFilter.All);

        var ves = report.Data.Single(item => item.Currency == "VES");
        Assert.Equal(("Agencia La Fortuna", 100m, 10m, 600m, 7m), (report.Name, ves.Sales, ves.Comi, ves.Paid, ves.BillsSum));
        // Balance is sales minus commission, paid prizes and bills: 100 - 10 - 600 - 7 = -517.
        Assert.Equal(100m - 10m - 600m - 7m, ves.Balance);
        Assert.Equal(winner, Assert.Single(ves.TicketsPaid).TicketsLotteryId);
    }

    [Fact]
    public async Task BillsAreListedAddedRefusedAndRemoved()
    {
        await using var office = await Office.StartAsync();
        var login = await office.LoginAsync();
        Assert.Empty(await office.Bills.ListAsync(login.Session));

        var added = Assert.Single(await office.Bills.AddAsync(login.Session, "Papel", 12.5m, 2));
        // A description this long is refused as Rejected, while the short one above is accepted.
        var refused = await Assert.ThrowsAsync<PriroriaApiException>(() => office.Bills.AddAsync(login.Session, "Una descripcion muy larga", 1, 1));

        Assert.Equal(("Papel", 12.5m, 2), (added.Detail, added.Amount, added.CurrencyId));
        Assert.Equal(PriroriaErrorKind.Rejected, refused.Kind);
        Assert.Single(await office.Bills.ListAsync(login.Session));
        // AddAsync and RemoveAsync each return the list after the change, so removing the only
        // bill leaves it empty.
        Assert.Empty(await office.Bills.RemoveAsync(login.Session, added.Id));
    }

    [Fact]
    public async Task AnOlderVersionIsOfferedTheSetupCheckedAgainstItsSha256()
    {
        await using var office = await Office.StartAsync();
        // The manifest URI is resolved against the office base address.
        using var updates = new UpdateService(new Uri(office.BaseUri, "updates/manifest.json"));
        var target = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".exe");

        var decision = await updates.CheckAsync(new Version(0, 9));
        await updates.DownloadAsync(decision, target);

        Assert.Equal((UpdateKind.Required, new Version(1, 0, 0, 0)), (decision.Kind, decision.Version));
        // The downloaded setup's SHA-256 must equal the hash carried in the decision.
        Assert.Equal(decision.Sha256, UpdateService.Sha256Of(target));
        // A running version equal to the offered one reports UpToDate.
        Assert.Equal(UpdateKind.UpToDate, (await updates.CheckAsync(new Version(1, 0, 0, 0))).Kind);
        File.Delete(target);
    }
}
