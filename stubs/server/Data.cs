// Stand-in for the back office: the shape of its data file (snake_case JSON).
namespace LormeMex.StubServer;

public sealed class BackOfficeData
{
    public List<CurrencyData> Currencies { get; set; } = [];
    public StructureData Structure { get; set; } = new();
    public List<UserData> Users { get; set; } = [];
    public List<LotteryData> Lotteries { get; set; } = [];
    /// <summary>Prize per unit played, by kind of play: triple, terminal, animal.</summary>
    public Dictionary<string, decimal> Multipliers { get; set; } = [];
    public ReleaseData Release { get; set; } = new();

    public IEnumerable<ProductData> Products => Lotteries.SelectMany(lottery => lottery.Products);
}

public sealed class CurrencyData
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
}

public sealed class StructureData
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Percentages of the sales.</summary>
    public decimal CommissionLottery { get; set; }
    public decimal CommissionAnimal { get; set; }
    public List<string> Alerts { get; set; } = [];
    public bool SalesParley { get; set; }
}

public sealed class UserData
{
    public int Id { get; set; }
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string Name { get; set; } = "";
    public string FatherName { get; set; } = "";
    public string PrintMode { get; set; } = "";
    public bool Active { get; set; }
    public List<MinimumTicketData> MinTickets { get; set; } = [];
    public List<MinimumBetData> MinBets { get; set; } = [];
}

public sealed class MinimumTicketData
{
    public int CurrencyId { get; set; }
    public decimal Amount { get; set; }
}

public sealed class MinimumBetData
{
    public int CurrencyId { get; set; }
    public decimal MinLottery { get; set; }
    public decimal MinAnimal { get; set; }
}

public sealed class LotteryData
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public List<ProductData> Products { get; set; } = [];
}

public sealed class ProductData
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>1 triples and terminals, 2 stylized with wildcards, 3 animals.</summary>
    public int Modality { get; set; }
    public int Order { get; set; }
    public string? Logo { get; set; }
    public List<NumberData> Numbers { get; set; } = [];
    public List<NumberData> Wildcards { get; set; } = [];
    public List<RaffleData> Raffles { get; set; } = [];

    public bool IsAnimal => Modality >= 3;
    /// <summary>Animal draws are played like a lottery of modality 1.</summary>
    public int RaffleModality => IsAnimal ? 1 : Modality;
}

public sealed class NumberData
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Img { get; set; }
}

public sealed class RaffleData
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string ShortName { get; set; } = "";
    public string Turn { get; set; } = "";
    public int Order { get; set; }
    /// <summary>Time of the day, HH:mm, at UTC-4.</summary>
    public string EndTime { get; set; } = "";
    public bool SalesTriple { get; set; } = true;
    public bool SalesTerminal { get; set; } = true;
    /// <summary>The most that may be sold on one number (and wildcard) in a day.</summary>
    public decimal Limit { get; set; }
    public string? Result { get; set; }
    public string? ResultWildcard { get; set; }
}

public sealed class ReleaseData
{
    public string Version { get; set; } = "";
    public string MinimumVersion { get; set; } = "";
    public string Notes { get; set; } = "";
    /// <summary>The setup file, relative to the data file.</summary>
    public string Setup { get; set; } = "";
}
