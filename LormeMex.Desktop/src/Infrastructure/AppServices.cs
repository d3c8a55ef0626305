using System;
using LormeMex.Core.Api;
using LormeMex.Core.Assets;
using LormeMex.Core.Bills;
using LormeMex.Core.Device;
using LormeMex.Core.Lotteries;
using LormeMex.Core.Realtime;
using LormeMex.Core.Reports;
using LormeMex.Core.Sales;
using LormeMex.Core.Session;
using LormeMex.Core.Tickets;
using LormeMex.Core.Time;
using LormeMex.Desktop.Infrastructure.Printing;
using LormeMex.Desktop.Infrastructure.Realtime;
using LormeMex.Desktop.Infrastructure.Updates;

namespace LormeMex.Desktop.Infrastructure;

/// <summary>
/// Process-wide service container. Every form borrows the API client and
/// image loader from here. Created once at startup and disposed on exit.
/// </summary>
internal sealed class AppServices : IDisposable
{
    private AppServices(AppSettings settings)
    {
        Client = new PriroriaApiClient(settings.CentiBaseUri);
        Clock = new ServerClock();
        // Every server date the client reports resyncs the clock. Dispose removes this handler.
        Client.ServerDateReceived += Clock.Synchronize;
        // The device id is read from the machine-wide file, so it is shared by every Windows user.
        Workflow = new LoginWorkflow(Client, new AuthService(Client), new LotteryService(Client), new DeviceIdProvider(new FileDeviceIdStore()));
        Assets = new AssetUrlBuilder(settings.AssetsBaseUri, settings.UploadsEnvironment);
        Images = new RemoteImageLoader(AppPaths.ImageCacheDirectory);
        Sales = new SalesService(Client);
        Tickets = new TicketService(Client);
        Reports = new ReportsService(Client);
        Bills = new BillsService(Client);
        Printer = new TicketPrinter(new PrinterSettingsStore());
        LastLogin = new LastLoginStore();
        Updater = new AppUpdater(settings.UpdateManifestUri);
        // The channel gets a factory for its transport instead of an instance, built from the
        // cable URL and origin.
        Notifications = new NotifyChannelClient(() => new WebSocket4NetTransport(settings.CableUri, settings.CableOrigin));
    }

    /// <summary>
    /// Checks for a new POS version.
    /// </summary>
    public AppUpdater Updater { get; }

    public NotifyChannelClient Notifications { get; }

    public SalesService Sales { get; }
    public TicketService Tickets { get; }
    public ReportsService Reports { get; }
    public BillsService Bills { get; }
    public TicketPrinter Printer { get; }

    /// <summary>
    /// The last email used to sign in on this machine — shown in the login
    /// form. Remembered per Windows user, not per POS device: see
    /// <see cref="LastLoginStore"/>.
    /// </summary>
    public LastLoginStore LastLogin { get; }

    public PriroriaApiClient Client { get; }
    public ServerClock Clock { get; }
    public LoginWorkflow Workflow { get; }
    public AssetUrlBuilder Assets { get; }
    public RemoteImageLoader Images { get; }

    public static AppServices Create(AppSettings settings) => new(settings);

    /// <summary>
    /// The clock handler is detached before the client is disposed.
    /// </summary>
    public void Dispose()
    {
        Client.ServerDateReceived -= Clock.Synchronize;
        Notifications.Dispose();
        Updater.Dispose();
        Client.Dispose();
        Images.Dispose();
    }
}
