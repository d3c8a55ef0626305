// Stand-in for the back office: the REST API, the Action Cable socket, the update manifest and the
// uploaded images of STUB-SERVER.md, computed from the data file and from what earlier calls did.
using System.Globalization;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LormeMex.StubServer;

public sealed partial class BackOffice
{
    private static readonly TimeSpan Venezuela = TimeSpan.FromHours(-4);
    private static readonly JsonSerializerOptions DataOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private static readonly JsonSerializerOptions WireOptions = new() { PropertyNamingPolicy = null };
    private static readonly string[] SoldStatuses = ["completed", "winner", "loser", "paid"];
    private const string Rule = "--------------------------------";

    private readonly object gate = new();
    private readonly BackOfficeData data;
    private readonly string dataDirectory;
    private readonly Func<DateTimeOffset> utcNow;
    private readonly Dictionary<string, UserData> tokens = [];
    private readonly Dictionary<int, string> deviceOfStation = [];
    private readonly List<Ticket> tickets = [];
    private readonly List<BillRecord> bills = [];
    private readonly Dictionary<(string Date, int RaffleId), (string Number, string Wildcard)> draws = [];
    private readonly Dictionary<string, IResult> saleAnswers = [];
    private readonly HashSet<string> salesInProgress = [];
    private readonly List<CablePeer> peers = [];
    private long nextTicketId = 1000;
    private long nextLineId = 1;
    private long nextBillId = 1;

    private BackOffice(BackOfficeData data, string dataDirectory, Func<DateTimeOffset> utcNow)
    {
        this.data = data;
        this.dataDirectory = dataDirectory;
        this.utcNow = utcNow;
    }

    /// <summary>The server on a data file; the clock gives the time of day that opens and closes raffles.</summary>
    public static WebApplication Build(string[] args, string dataFile, Func<DateTimeOffset> utcNow)
    {
        var data = JsonSerializer.Deserialize<BackOfficeData>(File.ReadAllText(dataFile), DataOptions)
                   ?? throw new InvalidDataException("Empty data file " + dataFile);
        var office = new BackOffice(data, Path.GetDirectoryName(Path.GetFullPath(dataFile))!, utcNow);
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.UseWebSockets();
        office.Map(app);
        app.Lifetime.ApplicationStarted.Register(() => _ = office.TickAsync(app.Lifetime.ApplicationStopping));
        return app;
    }

    private DateTimeOffset Now => utcNow().ToOffset(Venezuela);
    private string Today => Day(Now);
    private static string Day(DateTimeOffset time) => time.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private void Map(WebApplication app)
    {
        app.MapPost("/users/sign_in", (Func<HttpContext, Task<IResult>>)SignInAsync);
        Api(app, "POST", "validate_uuid", ValidateDevice);
        Api(app, "GET", "lotteries", (_, _) => Json(OpenLotteries()));
        Api(app, "POST", "sales/new_sales", NewSale);
        Api(app, "POST", "sales/confirm_sale", (body, _) => EndPending(body, "completed"));
        Api(app, "POST", "sales/reverse_sale", (body, _) => EndPending(body, "annulled"));
        Api(app, "POST", "sales/last_ticket", LastTicket);
        Api(app, "POST", "tickets/eliminar_ticket", FindForDeletion);
        Api(app, "POST", "sales/confirm_eliminar_ticket", ConfirmDeletion);
        Api(app, "POST", "tickets/pagar_ticket", FindForPayment);
        Api(app, "POST", "tickets/confir_pagar_ticket", ConfirmPayment);
        Api(app, "POST", "get_tickets_sales", TicketList);
        Api(app, "POST", "get_ticket_detail", TicketDetail);
        Api(app, "GET", "tickets/reponer_ticket", ReplenishLines);
        Api(app, "POST", "reports/tickets_winners", Winners);
        Api(app, "POST", "request_results", DrawResults);
        Api(app, "POST", "reports/query_sales", SalesSummary);
        Api(app, "POST", "reports/query_sales_details", SalesDetail);
        Api(app, "POST", "reports/close_box", CloseBox);
        Api(app, "GET", "bills", (body, user) => BillList(user, "OK"));
        Api(app, "POST", "add_bills", AddBill);
        Api(app, "POST", "bills/remove", RemoveBill);
        app.Map("/cable", CableAsync);
        app.MapGet("/updates/manifest.json", Manifest);
        app.MapGet("/updates/{file}", (string file) => file == Path.GetFileName(SetupFile) && File.Exists(SetupFile)
            ? Results.File(File.ReadAllBytes(SetupFile), "application/octet-stream")
            : Results.NotFound());
        app.MapGet("/uploads/{**path}", (string path) => IsKnownUpload(path)
            ? Results.File(Path.Combine(AppContext.BaseDirectory, "blank.png"), "image/png")
            : Results.NotFound());
    }

    /// <summary>An api/v1 call: a valid Bearer token, a JSON body or the query, then the handler under the lock.</summary>
    private void Api(WebApplication app, string method, string path, Func<JsonObject, UserData, IResult> handler)
    {
        app.MapMethods("/api/v1/" + path, [method], async (HttpContext context) =>
        {
            var header = context.Request.Headers.Authorization.ToString();
            UserData? user;
            lock (gate)
                tokens.TryGetValue(header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : "", out user);
            if (user is null)
                return Refuse(401, "Sesión inválida");
            var body = await ReadBodyAsync(context);
            foreach (var pair in context.Request.Query)
                body[pair.Key] = pair.Value.ToString();
            await CloseDueAsync();
            lock (gate)
                return handler(body, user);
        });
    }

    private static async Task<JsonObject> ReadBodyAsync(HttpContext context)
    {
        if (context.Request.ContentLength is null or 0 && !context.Request.Headers.TransferEncoding.Any())
            return [];
        try
        {
            return await JsonNode.ParseAsync(context.Request.Body) as JsonObject ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private static IResult Json(object value, int status = 200) => Results.Json(value, WireOptions, statusCode: status);

    private static IResult Refuse(int status, string message) => Json(new { msg = message }, status);

    private static string Text(JsonObject body, string name) => body[name]?.ToString().Trim() ?? "";

    private static long Number(JsonObject body, string name) =>
        long.TryParse(Text(body, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : -1;

    private static decimal Amount(JsonObject body, string name) =>
        decimal.TryParse(Text(body, name), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : 0;

    // ---- session ----

    private async Task<IResult> SignInAsync(HttpContext context)
    {
        var body = await ReadBodyAsync(context);
        var email = body["user"]?["email"]?.ToString() ?? "";
        var password = body["user"]?["password"]?.ToString() ?? "";
        lock (gate)
        {
            var user = data.Users.FirstOrDefault(candidate =>
                string.Equals(candidate.Email, email.Trim(), StringComparison.OrdinalIgnoreCase) && candidate.Password == password);
            if (user is null)
                return Json(new { error = "Invalid Email or password." }, 401);
            if (!user.Active)
                return Json(new { error = "Inactive User." }, 401);
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            tokens[token] = user;
            return Json(new
            {
                success = true,
                access_token = token,
                email = user.Email,
                id = user.Id,
                structure_id = data.Structure.Id,
                father_name = user.FatherName,
                name = user.Name,
                print_mode = user.PrintMode,
                currencys = Currencies(),
                structure_min_tickets = MinTickets(user),
                structure_min_bets = MinBets(user)
            });
        }
    }

    private object[][] Currencies() => data.Currencies.Select(currency => new object[] { currency.Id, currency.Code }).ToArray();

    private static object MinTickets(UserData user) =>
        user.MinTickets.Select(item => new { currency_id = item.CurrencyId, amount = item.Amount });

    private static object MinBets(UserData user) =>
        user.MinBets.Select(item => new { currency_id = item.CurrencyId, min_lottery = item.MinLottery, min_animal = item.MinAnimal });

    private IResult ValidateDevice(JsonObject body, UserData user)
    {
        var uuid = Text(body, "uuid");
        var station = (int)Number(body, "station_id");
        if (uuid.Length == 0 || station != user.Id || Number(body, "user_id") != data.Structure.Id)
            return Json(new { authorized = false, messages = Array.Empty<string>() });
        // The first device that validates for a station is bound to it.
        if (!deviceOfStation.TryGetValue(station, out var bound))
            deviceOfStation[station] = bound = uuid;
        return Json(new
        {
            authorized = bound == uuid,
            messages = data.Structure.Alerts,
            sales_parley = data.Structure.SalesParley,
            print_mode = user.PrintMode,
            currencys = Currencies(),
            structure_min_tickets = MinTickets(user),
            structure_min_bets = MinBets(user)
        });
    }

    // ---- catalogue and raffles ----

    private static TimeSpan EndOf(RaffleData raffle) =>
        TimeSpan.ParseExact(raffle.EndTime, @"hh\:mm", CultureInfo.InvariantCulture);

    private bool IsOpen(RaffleData raffle) =>
        Now.TimeOfDay < EndOf(raffle) && !draws.ContainsKey((Today, raffle.Id));

    private (ProductData Product, RaffleData Raffle)? FindRaffle(long raffleId) =>
        data.Products.SelectMany(product => product.Raffles.Select(raffle => (product, raffle)))
            .Cast<(ProductData, RaffleData)?>()
            .FirstOrDefault(pair => pair!.Value.Item2.Id == raffleId);

    private object OpenLotteries() => data.Lotteries.Select(lottery => new
    {
        id = lottery.Id,
        name = lottery.Name,
        products = lottery.Products.Select(product => new
        {
            id = product.Id,
            name = product.Name,
            modality = product.Modality,
            order = product.Order,
            logo = new { url = product.Logo },
            numbers = new { numbers = product.Numbers.Select(NumberJson) },
            wildcard = product.Wildcards.Count == 0 ? null : new { numbers = product.Wildcards.Select(NumberJson) },
            raffles = product.Raffles.Where(IsOpen).Select(raffle => new
            {
                id = raffle.Id,
                lottery_id = lottery.Id,
                name = raffle.Name,
                short_name = raffle.ShortName,
                end_time = raffle.EndTime,
                modality = product.RaffleModality,
                turn = raffle.Turn,
                order = raffle.Order,
                sales_triple = raffle.SalesTriple,
                sales_terminal = raffle.SalesTerminal
            })
        })
    });

    private static object NumberJson(NumberData number) => new { id = number.Id, name = number.Name, img = number.Img };

    /// <summary>
    /// Closes every raffle whose end time has passed today: draws its result, settles the tickets
    /// whose raffles are all closed and tells the cable's subscribers.
    /// </summary>
    private async Task CloseDueAsync()
    {
        var closed = new List<int>();
        lock (gate)
        {
            var today = Today;
            foreach (var product in data.Products)
                foreach (var raffle in product.Raffles.Where(raffle => Now.TimeOfDay >= EndOf(raffle) && !draws.ContainsKey((today, raffle.Id))))
                {
                    draws[(today, raffle.Id)] = Draw(product, raffle);
                    closed.Add(raffle.Id);
                }
            if (closed.Count > 0)
                Settle();
        }
        foreach (var raffleId in closed)
            await BroadcastAsync(new JsonObject { ["data"] = new JsonObject { ["cmd"] = "CLOSE_RAFFLE", ["raffle_id"] = raffleId } });
    }

    private static (string Number, string Wildcard) Draw(ProductData product, RaffleData raffle)
    {
        var number = raffle.Result ?? (product.Numbers.Count > 0
            ? product.Numbers[Random.Shared.Next(product.Numbers.Count)].Id
            : Random.Shared.Next(1000).ToString("000", CultureInfo.InvariantCulture));
        var wildcard = product.Wildcards.Count == 0 ? "" : raffle.ResultWildcard ?? product.Wildcards[Random.Shared.Next(product.Wildcards.Count)].Id;
        return (number, wildcard);
    }

    private void Settle()
    {
        foreach (var ticket in tickets.Where(ticket => ticket.Status == "completed"
                     && ticket.Lines.All(line => draws.ContainsKey((ticket.Date, line.Raffle.Id)))))
        {
            foreach (var line in ticket.Lines)
            {
                var (number, wildcard) = draws[(ticket.Date, line.Raffle.Id)];
                var kind = line.Product.IsAnimal ? "animal" : line.Number.Length == 3 ? "triple" : "terminal";
                var wins = (kind == "terminal" ? number.EndsWith(line.Number, StringComparison.Ordinal) : number == line.Number)
                           && (line.Product.Modality != 2 || line.Wildcard == wildcard);
                line.WinAmount = wins ? line.Amount * data.Multipliers.GetValueOrDefault(kind) : 0;
                line.Status = wins ? "winner" : "loser";
            }
            ticket.Status = ticket.Lines.Any(line => line.WinAmount > 0) ? "winner" : "loser";
        }
    }

    // ---- sales ----

    private IResult NewSale(JsonObject body, UserData user)
    {
        var requestId = Text(body, "request_id");
        if (saleAnswers.TryGetValue(requestId, out var first))
            return first;
        if (!salesInProgress.Add(requestId))
            return Json(new { cmd = "C15", msg = "La venta anterior todavía se está procesando." });
        try
        {
            var answer = Sell(body, user);
            saleAnswers[requestId] = answer;
            return answer;
        }
        finally
        {
            salesInProgress.Remove(requestId);
        }
    }

    private IResult Sell(JsonObject body, UserData user)
    {
        // A pending ticket of the station left unconfirmed is reversed by its next sale.
        foreach (var pending in tickets.Where(ticket => ticket.Station == user.Id && ticket.Status == "pending"))
            pending.Status = "annulled";

        var betsText = Text(body, "bets");
        if (body["compress"]?.GetValue<bool>() == true)
            betsText = Inflate(betsText);
        var bets = JsonNode.Parse(betsText)!.AsArray().Select(bet => bet!.AsObject()).ToList();
        var ticket = new Ticket
        {
            Id = nextTicketId++,
            Serial = Random.Shared.Next(10_000_000, 100_000_000).ToString(CultureInfo.InvariantCulture),
            StructureId = (int)Number(body, "structure_id"),
            Station = user.Id,
            CurrencyId = (int)Number(body, "currency_id"),
            Date = Today,
            CreatedAt = Now,
            User = user
        };
        var cut = new JsonArray();
        foreach (var bet in bets)
        {
            var found = FindRaffle(Number(bet, "c"));
            var wanted = Amount(bet, "m");
            if (found is not { } pair)
            {
                cut.Add(new JsonObject { ["i"] = Number(bet, "i"), ["m"] = 0 });
                continue;
            }
            var line = new Line
            {
                Id = nextLineId++, Raffle = pair.Raffle, Product = pair.Product, Number = Text(bet, "n"),
                Wildcard = Text(bet, "s"), Modality = (int)Number(bet, "md")
            };
            var available = IsOpen(pair.Raffle)
                ? Math.Max(0, pair.Raffle.Limit - Held(line, ticket.CurrencyId) - ticket.Lines.Where(line.SamePlay).Sum(other => other.Amount))
                : 0;
            line.Amount = Math.Min(wanted, available);
            if (line.Amount < wanted)
                cut.Add(new JsonObject { ["i"] = Number(bet, "i"), ["m"] = line.Amount });
            if (line.Amount > 0)
                ticket.Lines.Add(line);
        }
        if (ticket.Lines.Count == 0)
            return Json(new { cmd = "C12" });

        ticket.Status = cut.Count == 0 ? "completed" : "pending";
        tickets.Add(ticket);
        return Json(new
        {
            cmd = cut.Count == 0 ? "C10" : "C11",
            nt = ticket.Id,
            cabeza = Deflate(Header(ticket)),
            cuerpo = Deflate(Body(ticket)),
            pie = Deflate(Footer(ticket)),
            negados = cut.Count == 0 ? null : Deflate(cut.ToJsonString())
        });
    }

    /// <summary>What the tickets of the day already hold on that play, in that currency.</summary>
    private decimal Held(Line play, int currencyId) => tickets
        .Where(ticket => ticket.Date == Today && ticket.CurrencyId == currencyId && (ticket.Status == "pending" || SoldStatuses.Contains(ticket.Status)))
        .SelectMany(ticket => ticket.Lines).Where(play.SamePlay).Sum(line => line.Amount);

    private IResult EndPending(JsonObject body, string status)
    {
        var ticket = tickets.FirstOrDefault(candidate => candidate.Id == Number(body, "ticket_id") && candidate.Status == "pending");
        if (ticket is null)
            return Json(new { status = "ERROR", msg = "El ticket no está pendiente." });
        ticket.Status = status;
        return Json(new { status = "OK" });
    }

    // ---- tickets ----

    private IEnumerable<Ticket> SoldTickets(UserData user) =>
        tickets.Where(ticket => ticket.Station == user.Id && SoldStatuses.Contains(ticket.Status));

    private IResult LastTicket(JsonObject body, UserData user)
    {
        var last = SoldTickets(user).LastOrDefault();
        return last is null ? Results.NoContent() : Json(new { data = Deflate(TicketText(last)) });
    }

    private Ticket? Find(JsonObject body) => tickets.FirstOrDefault(ticket =>
        ticket.Id == Number(body, "ticket_id") && ticket.Serial == Text(body, "serial")
        && (body["structure_id"] is null || ticket.StructureId == Number(body, "structure_id")));

    private string? DeletionRefusal(Ticket? ticket) =>
        ticket is null || ticket.Status == "pending" || ticket.Status == "annulled" ? "Ticket no encontrado."
        : ticket.Status == "deleted" ? "El ticket ya fue eliminado."
        : ticket.Status != "completed" || ticket.Date != Today || ticket.Lines.Any(line => !IsOpen(line.Raffle))
            ? "El ticket tiene sorteos cerrados y no se puede eliminar." : null;

    private IResult FindForDeletion(JsonObject body, UserData user)
    {
        var ticket = Find(body);
        return DeletionRefusal(ticket) is { } refusal
            ? Refuse(ticket is null ? 404 : 422, refusal)
            : Json(new { msg = "OK", data = Deflate(TicketText(ticket!)), ticket_id = ticket!.Id, serial = ticket.Serial });
    }

    private IResult ConfirmDeletion(JsonObject body, UserData user)
    {
        var ticket = Find(body);
        if (DeletionRefusal(ticket) is { } refusal)
            return Json(new { msg = refusal });
        ticket!.Status = "deleted";
        return Json(new { msg = "OK" });
    }

    private string? PaymentRefusal(Ticket? ticket) => ticket?.Status switch
    {
        null or "pending" or "annulled" => "Ticket no encontrado.",
        "winner" => null,
        "paid" => "El ticket ya fue pagado.",
        "loser" => "El ticket no es ganador.",
        "deleted" => "El ticket fue eliminado.",
        _ => "El ticket tiene sorteos por cerrar."
    };

    private IResult FindForPayment(JsonObject body, UserData user)
    {
        var ticket = Find(body);
        if (PaymentRefusal(ticket) is { } refusal)
            return Refuse(ticket is null ? 404 : 422, refusal);
        var winning = ticket!.Lines.Where(line => line.WinAmount > 0)
            .Select(line => line.Raffle.Name + " " + Label(line) + " x " + Money(line.Amount) + " = " + Money(line.WinAmount!.Value) + "\n");
        return Json(new
        {
            ticket_id = ticket.Id,
            serial = ticket.Serial,
            win_amount = ticket.Won,
            currency = CurrencyCode(ticket.CurrencyId),
            win_detail = TicketText(ticket) + "Jugadas ganadoras\n" + Rule + "\n" + string.Concat(winning)
        });
    }

    private IResult ConfirmPayment(JsonObject body, UserData user)
    {
        var ticket = Find(body);
        if (PaymentRefusal(ticket) is { } refusal)
            return Refuse(ticket is null ? 404 : 422, refusal);
        ticket!.Status = "paid";
        ticket.PaidOn = Today;
        return Json(new { msg = "OK" });
    }

    private IResult TicketList(JsonObject body, UserData user)
    {
        var deleted = Text(body, "type_ticket") == "get_tickets_deleted";
        var list = tickets.Where(ticket => ticket.Station == user.Id && ticket.Date == Text(body, "date")
                                           && (deleted ? ticket.Status == "deleted" : SoldStatuses.Contains(ticket.Status)));
        return Json(new { tickets = list.Select(ticket => new { id = ticket.Id, currency = CurrencyCode(ticket.CurrencyId), amount = ticket.Total }) });
    }

    private IResult TicketDetail(JsonObject body, UserData user)
    {
        var ticket = tickets.FirstOrDefault(candidate => candidate.Id == Number(body, "ticket_id") && candidate.Station == user.Id);
        return ticket is null ? Refuse(404, "Ticket no encontrado.") : Json(new { details = Deflate(TicketText(ticket)) });
    }

    private IResult ReplenishLines(JsonObject body, UserData user)
    {
        var ticket = tickets.FirstOrDefault(candidate => candidate.Id == Number(body, "ticket_id") && candidate.Status != "pending");
        return Json((ticket?.Lines ?? []).Select(line => LineJson(ticket!, line)));
    }

    private static object LineJson(Ticket ticket, Line line) => new
    {
        id = line.Id,
        tickets_lottery_id = ticket.Id,
        raffle_id = line.Raffle.Id,
        raffle_name = line.Raffle.Name,
        wildcard = line.Wildcard.Length == 0 ? null : line.Wildcard,
        number = line.Number,
        amount = line.Amount,
        modality = line.Modality,
        number_name = line.Product.Numbers.FirstOrDefault(number => number.Id == line.Number)?.Name,
        wildcard_name = line.Product.Wildcards.FirstOrDefault(wildcard => wildcard.Id == line.Wildcard)?.Name,
        win_amount = line.WinAmount,
        status = line.Status,
        product_id = line.Product.Id,
        product_modality = line.Product.Modality
    };

    // ---- reports ----

    private IResult Winners(JsonObject body, UserData user) => Json(SoldTickets(user)
        .Where(ticket => ticket.Date == Text(body, "date") && ticket.Status is "winner" or "paid")
        .Select(ticket => new
        {
            id = ticket.Id,
            created_at = ticket.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            currency_id = ticket.CurrencyId,
            status = ticket.Status,
            tickets_lottery_details = ticket.Lines.Select(line => LineJson(ticket, line))
        }));

    private IResult DrawResults(JsonObject body, UserData user)
    {
        var option = Text(body, "option");
        var date = Text(body, "date");
        var products = data.Products
            .Where(product => option == "todos" || (option == "animalitos") == product.IsAnimal)
            .Select(product => new
            {
                id = product.Id,
                name = product.Name,
                modality = product.Modality,
                raffles = product.Raffles.Where(raffle => draws.ContainsKey((date, raffle.Id))).Select(raffle => new
                {
                    number = draws[(date, raffle.Id)].Number,
                    name = raffle.Name,
                    wildcard = draws[(date, raffle.Id)].Wildcard is { Length: > 0 } wildcard
                        ? product.Wildcards.FirstOrDefault(item => item.Id == wildcard)?.Name ?? wildcard : null,
                    order = raffle.Order
                }).ToList()
            })
            .Where(product => product.raffles.Count > 0);
        return Json(new { time = Now.ToString("hh:mm tt", CultureInfo.InvariantCulture), data = products });
    }

    /// <summary>Days are yyyy-MM-dd, so ordinal order is date order.</summary>
    private static bool Within(string day, string from, string to) =>
        string.CompareOrdinal(day, from) >= 0 && string.CompareOrdinal(day, to) <= 0;

    private IEnumerable<Ticket> Period(JsonObject body, UserData user, string from, string to) =>
        SoldTickets(user).Where(ticket => Within(ticket.Date, Text(body, from), Text(body, to)));

    private decimal Commission(Line line) =>
        line.Amount * (line.Product.IsAnimal ? data.Structure.CommissionAnimal : data.Structure.CommissionLottery) / 100;

    private IResult SalesSummary(JsonObject body, UserData user)
    {
        var sold = Period(body, user, "start_date", "end_date").ToList();
        return Json(new
        {
            data = data.Currencies.Select(currency =>
            {
                var lines = sold.Where(ticket => ticket.CurrencyId == currency.Id).SelectMany(ticket => ticket.Lines).ToList();
                var terminals = lines.Where(line => !line.Product.IsAnimal && line.Number.Length == 2).ToList();
                var triples = lines.Where(line => !line.Product.IsAnimal && line.Number.Length == 3).ToList();
                var animals = lines.Where(line => line.Product.IsAnimal).ToList();
                return new
                {
                    currency = currency.Code,
                    data = new
                    {
                        sales_tm = terminals.Sum(line => line.Amount), comi_tm = terminals.Sum(Commission),
                        sales_tp = triples.Sum(line => line.Amount), comi_tp = triples.Sum(Commission),
                        sales_ani = animals.Sum(line => line.Amount), comi_ani = animals.Sum(Commission),
                        sales_parley = 0, comi_parley = 0
                    }
                };
            })
        });
    }

    private IResult SalesDetail(JsonObject body, UserData user)
    {
        var sold = Period(body, user, "start_date", "end_date").ToList();
        return Json(new
        {
            data = data.Currencies.Select(currency => new
            {
                currency = currency.Code,
                data = sold.Where(ticket => ticket.CurrencyId == currency.Id).SelectMany(ticket => ticket.Lines)
                    .GroupBy(line => line.Product)
                    .Select(group =>
                    {
                        // An animal product's sales go in the terminal fields.
                        var triples = group.Where(line => !group.Key.IsAnimal && line.Number.Length == 3).ToList();
                        var others = group.Except(triples).ToList();
                        return new
                        {
                            name = group.Key.Name, modality = group.Key.Modality,
                            sales_tm = others.Sum(line => line.Amount), sales_tp = triples.Sum(line => line.Amount),
                            comi_tm = others.Sum(Commission), comi_tp = triples.Sum(Commission)
                        };
                    })
            })
        });
    }

    private IResult CloseBox(JsonObject body, UserData user)
    {
        var filter = Text(body, "filter");
        bool Counts(Line line) => filter == "todos" || (filter == "animalitos") == line.Product.IsAnimal;
        var from = Text(body, "from_date");
        var to = Text(body, "to_date");
        var sold = Period(body, user, "from_date", "to_date").ToList();
        var paid = tickets.Where(ticket => ticket.Station == user.Id && ticket.Status == "paid" && Within(ticket.PaidOn, from, to)).ToList();
        return Json(new
        {
            name = data.Structure.Name,
            user = user.Name,
            data = data.Currencies.Select(currency =>
            {
                var lines = sold.Where(ticket => ticket.CurrencyId == currency.Id).SelectMany(ticket => ticket.Lines).Where(Counts).ToList();
                var animals = lines.Where(line => line.Product.IsAnimal).ToList();
                var lotteries = lines.Except(animals).ToList();
                var paidHere = paid.Where(ticket => ticket.CurrencyId == currency.Id).ToList();
                var billsHere = bills.Where(bill => bill.Station == user.Id && bill.CurrencyId == currency.Id && Within(bill.Date, from, to)).ToList();
                var sales = lines.Sum(line => line.Amount);
                var commission = lines.Sum(Commission);
                var paidSum = paidHere.Sum(ticket => ticket.Won);
                var billsSum = billsHere.Sum(bill => bill.Amount);
                return new
                {
                    currency_id = currency.Id,
                    currency = currency.Code,
                    sales_now = sold.Where(ticket => ticket.CurrencyId == currency.Id && ticket.Date == Today).SelectMany(ticket => ticket.Lines).Where(Counts).Sum(line => line.Amount),
                    sales,
                    sales_ani = animals.Sum(line => line.Amount),
                    sales_tp = lotteries.Sum(line => line.Amount),
                    win = lines.Sum(line => line.WinAmount ?? 0),
                    comi = commission,
                    comi_ani = animals.Sum(Commission),
                    comi_tp = lotteries.Sum(Commission),
                    paid = paidSum,
                    bills_sum = billsSum,
                    send_money_sum = 0m,
                    balance = sales - commission - paidSum - billsSum,
                    bills = billsHere.Select(bill => new { detail = bill.Detail, amount = bill.Amount, currency = currency.Code }),
                    send_money = Array.Empty<object>(),
                    tickets_paid = paidHere.Select(ticket => new { tickets_lottery_id = ticket.Id, win_amount = ticket.Won })
                };
            })
        });
    }

    // ---- bills ----

    private IResult BillList(UserData user, string message) => Json(new
    {
        msg = message,
        bills = bills.Where(bill => bill.Station == user.Id)
            .Select(bill => new { id = bill.Id, detail = bill.Detail, amount = bill.Amount, currency_id = bill.CurrencyId })
    });

    private IResult AddBill(JsonObject body, UserData user)
    {
        var description = Text(body, "description");
        var amount = Amount(body, "amount");
        var currencyId = (int)Number(body, "currency");
        if (description.Length == 0 || description.Length > 20)
            return Refuse(422, "La descripción debe tener entre 1 y 20 caracteres.");
        if (amount <= 0)
            return Refuse(422, "El monto debe ser mayor que cero.");
        if (data.Currencies.All(currency => currency.Id != currencyId))
            return Refuse(422, "Moneda inválida.");
        bills.Add(new BillRecord(nextBillId++, user.Id, description, amount, currencyId, Today));
        return BillList(user, "OK");
    }

    private IResult RemoveBill(JsonObject body, UserData user)
    {
        if (bills.RemoveAll(bill => bill.Id == Number(body, "id") && bill.Station == user.Id) == 0)
            return Refuse(404, "Gasto no encontrado.");
        return BillList(user, "OK");
    }

    // ---- texts ----

    private string CurrencyCode(int currencyId) => data.Currencies.FirstOrDefault(currency => currency.Id == currencyId)?.Code ?? "";

    private static string Money(decimal amount) => amount.ToString("0.00", CultureInfo.InvariantCulture);

    private static string Label(Line line) =>
        line.Product.IsAnimal ? line.Number + " " + line.Product.Numbers.FirstOrDefault(number => number.Id == line.Number)?.Name
        : line.Wildcard.Length > 0 ? line.Number + " " + line.Product.Wildcards.FirstOrDefault(item => item.Id == line.Wildcard)?.Name
        : line.Number;

    private string Header(Ticket ticket) =>
        data.Structure.Name + "\n" + ticket.User.Name + "\n"
        + "Fecha: " + ticket.CreatedAt.ToString("dd/MM/yyyy hh:mm tt", CultureInfo.InvariantCulture) + "\n"
        + "Ticket: " + ticket.Id + "  Serial: " + ticket.Serial + "\n" + Rule + "\n";

    private static string Body(Ticket ticket) => string.Concat(ticket.Lines.GroupBy(line => line.Raffle).Select(group =>
        group.Key.Name + "\n" + string.Concat(group.Select(line => "  " + Label(line) + " x " + Money(line.Amount) + "\n"))));

    private string Footer(Ticket ticket) => Rule + "\nTotal: " + Money(ticket.Total) + " " + CurrencyCode(ticket.CurrencyId) + "\n";

    private string TicketText(Ticket ticket) => Header(ticket) + Body(ticket) + Footer(ticket);

    private static string Deflate(string text)
    {
        using var output = new MemoryStream();
        using (var zlib = new ZLibStream(output, CompressionLevel.Optimal))
            zlib.Write(Encoding.UTF8.GetBytes(text));
        return Convert.ToBase64String(output.ToArray());
    }

    private static string Inflate(string base64)
    {
        using var zlib = new ZLibStream(new MemoryStream(Convert.FromBase64String(base64)), CompressionMode.Decompress);
        using var reader = new StreamReader(zlib, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    // ---- updates and images ----

    private string SetupFile => Path.Combine(dataDirectory, data.Release.Setup);

    private IResult Manifest() => Json(new
    {
        version = data.Release.Version,
        minimum_version = data.Release.MinimumVersion,
        url = Path.GetFileName(SetupFile),
        sha256 = File.Exists(SetupFile) ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(SetupFile))).ToLowerInvariant() : "",
        notes = data.Release.Notes
    });

    private bool IsKnownUpload(string path)
    {
        var known = data.Products.SelectMany(product =>
            product.Numbers.Where(number => number.Img is not null).Select(number => $"product/images/{product.Id}/{number.Img}")
                .Concat(product.Wildcards.Where(wildcard => wildcard.Img is not null).Select(wildcard => "signos/" + wildcard.Img!.ToLowerInvariant()))
                .Append(product.Logo is null ? "" : product.Logo.StartsWith("/uploads/", StringComparison.Ordinal) ? product.Logo[9..] : product.Logo.TrimStart('/')))
            .Where(item => item.Length > 0).ToHashSet();
        // The uploads environment folder may stand before the path.
        var slash = path.IndexOf('/');
        return known.Contains(path) || (slash > 0 && known.Contains(path[(slash + 1)..]) && !path.StartsWith("signos/", StringComparison.Ordinal));
    }
}
