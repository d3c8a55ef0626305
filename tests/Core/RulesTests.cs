/*
 * Tests the classes that turn server data into decisions and printed text. UpdatePolicy checks a
 * manifest, UserSession merges sign-in and device validation, and BetMinimums picks limits per
 * currency. CloseBoxText, SalesReportText and ResultsText produce printed reports. Most assertions
 * compare exact text, so two-decimal amounts, "\n" line ends and column padding are all part of
 * what is checked.
 */
using LormeMex.Core.Currencies;
using LormeMex.Core.Reports;
using LormeMex.Core.Sales;
using LormeMex.Core.Session;
using LormeMex.Core.Updates;
using Xunit;

namespace LormeMex.Tests.Core;

public class RulesTests
{
    /// <summary>
    /// A relative setup URL in the manifest is resolved against this URI.
    /// </summary>
    private static readonly Uri ManifestUri = new("http://localhost:3000/updates/manifest.json");
    /// <summary>
    /// Sixty-four hex characters, the length of a SHA-256 digest written in hex.
    /// </summary>
    private static readonly string Hash = new('a', 64);

    [Fact]
    public void UpdatePolicyOffersANewerVersionAndRequiresItBelowTheMinimum()
    {
        var current = new Version(1, 2, 0, 0);
        Assert.Same(UpdateDecision.UpToDate, UpdatePolicy.Evaluate(current, new UpdateManifest { Version = "1.2" }, ManifestUri));

        // The upper-case hash comes back in lower case, and "Setup.exe" is resolved next to the
        // manifest.
        var available = UpdatePolicy.Evaluate(current, new UpdateManifest { Version = "1.3", MinimumVersion = "1.0", Url = "Setup.exe", Sha256 = Hash.ToUpperInvariant() }, ManifestUri);
        Assert.Equal((UpdateKind.Available, "http://localhost:3000/updates/Setup.exe", Hash), (available.Kind, available.SetupUri.ToString(), available.Sha256));

        // The current version 1.2.0 is below the minimum 1.2.1, so the update becomes Required.
        Assert.Equal(UpdateKind.Required, UpdatePolicy.Evaluate(current, new UpdateManifest { Version = "1.3", MinimumVersion = "1.2.1", Url = "Setup.exe", Sha256 = Hash }, ManifestUri).Kind);
    }

    [Fact]
    public void UpdatePolicyRefusesABadHashAPlainHttpSetupFromHttpsOrABadVersion()
    {
        var current = new Version(1, 0);
        // These cases each throw InvalidOperationException: a hash of the wrong length, a plain
        // http setup named by an https manifest, and a version that is not numeric.
        Assert.Throws<InvalidOperationException>(() => UpdatePolicy.Evaluate(current, new UpdateManifest { Version = "2.0", Url = "Setup.exe", Sha256 = "abc" }, ManifestUri));
        Assert.Throws<InvalidOperationException>(() => UpdatePolicy.Evaluate(current, new UpdateManifest { Version = "2.0", Url = "http://localhost/Setup.exe", Sha256 = Hash }, new Uri("https://localhost/m.json")));
        Assert.Throws<InvalidOperationException>(() => UpdatePolicy.Evaluate(current, new UpdateManifest { Version = "dos" }, ManifestUri));
    }

    [Fact]
    public void DeviceValidationKeepsSignInSettingsItDoesNotReplaceAndAlwaysReplacesAlerts()
    {
        // The typed email is kept. The currencies are given as USD then VES and come back as VES
        // then USD.
        var session = UserSession.FromSignIn("typed@x", new SignInResponse
        {
            Id = 7, StructureId = 3, PrintMode = "driver",
            Currencies = [new Currency(2, "USD"), new Currency(1, "VES")],
            StructureMinBets = [new MinimumBet { CurrencyId = 1, MinLottery = 2, MinAnimal = 3 }],
            StructureMinTickets = [new MinimumTicket { CurrencyId = 1, Amount = 10 }]
        });
        // Device validation keeps the sign-in print mode when it sends none, and takes
        // SalesParley. Its messages lose their tags, <br> becomes a space and entities are
        // decoded. A message left empty, like "<p></p>", is dropped.
        session.ApplyDeviceValidation(new DeviceValidationResponse { Authorized = true, SalesParley = true, Messages = ["<b>Hola</b><br>mundo &amp; más", "<p></p>"] });

        Assert.Equal(("typed@x", "driver", true), (session.Email, session.PrintMode, session.SalesParley));
        Assert.Equal(["VES", "USD"], session.Currencies.Select(currency => currency.Code));
        Assert.Equal(["Hola mundo & más"], session.Alerts);

        // A blank print mode still keeps "driver". SalesParley and Alerts are replaced by the new
        // values even when those are empty.
        session.ApplyDeviceValidation(new DeviceValidationResponse { PrintMode = " " });
        Assert.Equal(("driver", false), (session.PrintMode, session.SalesParley));
        Assert.Empty(session.Alerts);

        var ves = BetMinimums.For(session, session.Currencies[0]);
        var usd = BetMinimums.For(session, session.Currencies[1]);
        // Modality 4 uses the animal minimum 3. USD has no entries, so all its minimums are zero.
        Assert.Equal((2m, 3m, 10m, 3m), (ves.MinLottery, ves.MinAnimal, ves.MinTicket, ves.MinimumFor(4)));
        Assert.Equal((0m, 0m, 0m), (usd.MinLottery, usd.MinAnimal, usd.MinTicket));
    }

    [Fact]
    public void CloseBoxTextFiltersRowsCountsTheCashAndListsPaidTicketsAndBills()
    {
        var report = new CloseBoxReport
        {
            Name = "Agencia", User = "Caja 1",
            Data =
            [
                new CloseBoxCurrency { Currency = "VES", SalesAni = 40, SalesTp = 60, Sales = 100, Balance = 100, BillsSum = 5, Bills = [new CloseBoxEntry { Detail = "Cafe", Amount = 5, Currency = "VES" }], TicketsPaid = [new PaidTicket { TicketsLotteryId = 9, WinAmount = 30 }] },
                new CloseBoxCurrency { Currency = "COP", Balance = -100 }
            ]
        };
        var cash = new Dictionary<string, CloseBoxCash> { ["VES"] = new() { Cash = 30, Extra = 20 }, ["COP"] = new() { Cash = 30, Extra = 20 } };

        // With the Animals filter the title gets "(Animalitos)" and only animal sales rows appear.
        // Each currency also gets its cash and extra lines and its balance.
        var text = CloseBoxText.Build(report, new DateTime(2026, 12, 1), new DateTime(2026, 12, 15), ModalityFilter.Animals, cash);

        Assert.Contains("(Animalitos)", text);
        Assert.Contains("Ventas/Ani: 40.00", text);
        Assert.DoesNotContain("Ventas/Lot", text);
        Assert.Contains("Pago Movil: 20.00\nMonto en Caja: 30.00\nSaldo: 50.00", text);
        Assert.Contains("Monto en Caja: 30.00\nSaldo: -50.00", text);
        Assert.Contains("Ticket ID: 9, 30.00 VES", text);
        Assert.Contains("Gastos\n-------------------------------\nCafe, 5.00 VES", text);
        Assert.DoesNotContain("Envios de dinero", text);
        // 10.005 becomes 10.01, not the even 10.00, so a midpoint rounds up.
        Assert.Equal(10.01m, CloseBoxCash.Balance(10.005m, new CloseBoxCash()));
    }

    [Fact]
    public void SalesReportTextSkipsCurrenciesWithoutSalesAndPrintsAnimalsOnOneRow()
    {
        var summary = SalesReportText.Summary(
        [
            new CurrencySalesSummary { Currency = "VES", Data = new SalesTotals { SalesTm = 10, SalesTp = 20, SalesAni = 5, SalesParley = 1, ComiTp = 2 } },
            new CurrencySalesSummary { Currency = "USD", Data = new SalesTotals { ComiTp = 3 } }
        ]);
        // Traced: VES sales total 10 + 20 + 5 + 1 = 36 with commission 2. USD has a commission but
        // no sales, so it is left out.
        Assert.Contains("Total      36.00 | 2.00", summary);
        Assert.DoesNotContain("USD", summary);

        var detail = SalesReportText.Detailed(
        [
            new CurrencyProductSales { Currency = "VES", Data = [new ProductSales { Name = "Lotto", Modality = 3, SalesTm = 50, SalesTp = 20 }, new ProductSales { Name = "Triple", Modality = 1, SalesTm = 50, SalesTp = 20, ComiTp = 2 }] },
            new CurrencyProductSales { Currency = "USD" }
        ]);
        // A modality 3 product prints one Animal row with only its SalesTm of 50. "Total ventas:
        // 120" is that 50 plus 70 from Triple.
        Assert.Contains("Lotto\nTipo     |    Ventas| Comisión\n----------------------------------------\nAnimal   |        50|         0\n---", detail);
        Assert.Contains("Total    |        70|         2", detail);
        Assert.Contains("Total ventas: 120", detail);
        Assert.DoesNotContain("USD", detail);
    }

    [Fact]
    public void ResultsTextPutsAnimalsLastInColumnsAndSaysWhenThereIsNothing()
    {
        var date = new DateTime(2026, 12, 15);
        var results = new DrawResults
        {
            Time = "08:00 PM",
            Data = [new ResultProduct { Name = "Lotto", Modality = 3, Raffles = [new ResultRaffle { Name = "9AM", Number = "05" }] }, new ResultProduct { Name = "Signo", Modality = 2, Raffles = [new ResultRaffle { Name = "1PM", Number = "123", Wildcard = "ari" }] }]
        };

        // With true the modality 3 product moves after the others. With false the given order
        // stays. A wildcard is appended upper-cased, and empty results print the no-results line.
        Assert.Equal("Martes, 15 de diciembre de 2026\nHora de Impresion: 08:00 PM\nSigno\n 1PM - 123-ARI\n\nLotto\n 9AM - 05\n\n", ResultsText.Build(results, date, true));
        Assert.StartsWith("Martes, 15 de diciembre de 2026\nHora de Impresion: 08:00 PM\nLotto", ResultsText.Build(results, date, false));
        Assert.EndsWith("No hay resultados para esta fecha\n", ResultsText.Build(new DrawResults(), date, false));
    }
}
