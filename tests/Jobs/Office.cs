using Xunit;
using System.Text.RegularExpressions;
using LormeMex.Core.Api;
using LormeMex.Core.Bills;
using LormeMex.Core.Device;
using LormeMex.Core.Lotteries;
using LormeMex.Core.Reports;
using LormeMex.Core.Sales;
using LormeMex.Core.Session;
using LormeMex.Core.Tickets;
using LormeMex.StubServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace LormeMex.Tests.Jobs;

/// <summary>
/// The stand-in back office started in-process on a free loopback port, with a clock that the test moves,
/// and the Core services joined on it as the desktop's AppServices joins them.
/// </summary>
public sealed class Office : IAsyncDisposable
{
    public const string Email = "caja1@lafortuna.test";
    public const string Password = "clave123";

    private readonly WebApplication app;

    private Office(WebApplication app, Uri baseUri)
    {
        this.app = app;
        BaseUri = baseUri;
        Client = new PriroriaApiClient(baseUri);
        // A new in-memory store, so no device id carries over from disk or from another Office.
        Workflow = NewWorkflow(Client, new MemoryDeviceIdStore());
        Sales = new SalesService(Client);
        Tickets = new TicketService(Client);
        Reports = new ReportsService(Client);
        Bills = new BillsService(Client);
    }

    /// <summary>Venezuela's time of day that opens and closes the raffles: 10:00, before every morning draw but two.</summary>
    public DateTimeOffset Now { get; set; } = new(2026, 12, 15, 10, 0, 0, TimeSpan.FromHours(-4));
    /// <summary>
    /// DateTimeOffset.Date keeps Now's own offset, so 10:00 at UTC-4 on 2026-12-15 gives
    /// 2026-12-15.
    /// </summary>
    public DateTime Today => Now.Date;
    public Uri BaseUri { get; }
    public PriroriaApiClient Client { get; }
    public LoginWorkflow Workflow { get; }
    public SalesService Sales { get; }
    public TicketService Tickets { get; }
    public ReportsService Reports { get; }
    public BillsService Bills { get; }

    public static async Task<Office> StartAsync()
    {
        Office office = null;
        // Port 0 lets the OS pick a free port. The clock closes over the variable office, which is
        // assigned after the start, and it is read only when the server asks for the time.
        var app = BackOffice.Build(["--urls", "http://127.0.0.1:0"], Path.Combine(AppContext.BaseDirectory, "data.json"), () => office!.Now);
        await app.StartAsync();
        // The bound address is known only once StartAsync has finished.
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        // The address ends in a slash so that relative request paths resolve below it.
        office = new Office(app, new Uri(address + "/"));
        return office;
    }

    public static LoginWorkflow NewWorkflow(PriroriaApiClient client, IDeviceIdStore store) =>
        new(client, new AuthService(client), new LotteryService(client), new DeviceIdProvider(store));

    public Task<LoginResult> LoginAsync() => Workflow.LoginAsync(Email, Password);

    /// <summary>A ticket of one number on each raffle named, in the session's first currency (VES).</summary>
    public static SalesTicket TicketOf(LoginResult login, string number, decimal amount, params int[] raffleIds)
    {
        // Single throws when a raffle id is missing from the session, or when it appears under two
        // products.
        var raffles = raffleIds.Select(id => login.Lotteries.SelectMany(lottery => lottery.Products).SelectMany(product => product.Raffles).Single(raffle => raffle.Id == id)).ToList();
        var ticket = new SalesTicket();
        // The test fails if AddLotteryBets returns anything other than null.
        Assert.Null(ticket.AddLotteryBets(raffles, number, amount, [], BetMinimums.For(login.Session, login.Session.Currencies[0])));
        return ticket;
    }

    /// <summary>
    /// A new GUID is used for each call unless the caller passes an id, for example to send the
    /// same sale twice.
    /// </summary>
    public Task<SaleResult> SellAsync(LoginResult login, SalesTicket ticket, string requestId = null) =>
        Sales.SubmitAsync(ticket, login.Session, login.Session.Currencies[0], requestId ?? Guid.NewGuid().ToString());

    /// <summary>A completed sale of one triple, and its serial as the ticket prints it.</summary>
    public async Task<(long TicketId, string Serial)> SellTripleAsync(LoginResult login, string number, decimal amount, int raffleId)
    {
        var sale = await SellAsync(login, TicketOf(login, number, amount, raffleId));
        Assert.Equal(SaleOutcome.Completed, sale.Outcome);
        // Takes the digits after "Serial: " in the printed text. The result is an empty string
        // when the text has no serial.
        return (sale.TicketId!.Value, Regex.Match(sale.TicketText!, @"Serial: (\d+)").Groups[1].Value);
    }

    public async ValueTask DisposeAsync()
    {
        // The client is disposed before the server is stopped and disposed.
        Client.Dispose();
        await app.StopAsync();
        await app.DisposeAsync();
    }

    public sealed class MemoryDeviceIdStore : IDeviceIdStore
    {
        /// <summary>
        /// Stays null until the first Save.
        /// </summary>
        private string deviceId;
        public string Load() => deviceId;
        public void Save(string deviceId) => this.deviceId = deviceId;
    }
}
