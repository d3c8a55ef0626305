// Stand-in for the back office: what it keeps in memory of earlier calls.
namespace LormeMex.StubServer;

public sealed class Ticket
{
    public long Id { get; set; }
    public string Serial { get; set; } = "";
    public int StructureId { get; set; }
    public int Station { get; set; }
    public UserData User { get; set; } = new();
    public int CurrencyId { get; set; }
    /// <summary>The sale's day, yyyy-MM-dd at UTC-4.</summary>
    public string Date { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>pending, completed, annulled, deleted, winner, loser or paid.</summary>
    public string Status { get; set; } = "";
    public string PaidOn { get; set; } = "";
    public List<Line> Lines { get; } = [];

    public decimal Total => Lines.Sum(line => line.Amount);

    /// <summary>What its winning lines pay.</summary>
    public decimal Won => Lines.Sum(line => line.WinAmount ?? 0);
}

public sealed class Line
{
    public long Id { get; set; }
    public RaffleData Raffle { get; set; } = new();
    public ProductData Product { get; set; } = new();
    public string Number { get; set; } = "";
    public string Wildcard { get; set; } = "";
    public decimal Amount { get; set; }
    public int Modality { get; set; }
    public decimal? WinAmount { get; set; }
    public string Status { get; set; } = "pending";

    /// <summary>The same number (and wildcard) in the same raffle.</summary>
    public bool SamePlay(Line other) => other.Raffle.Id == Raffle.Id && other.Number == Number && other.Wildcard == Wildcard;
}

public sealed record BillRecord(long Id, int Station, string Detail, decimal Amount, int CurrencyId, string Date);
