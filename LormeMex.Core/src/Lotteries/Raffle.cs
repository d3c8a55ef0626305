/*
 * A single draw of a lottery, with names, start and end times kept as strings, a modality, an
 * ordering, and optional flags for selling triple and terminal bets.
 */
namespace LormeMex.Core.Lotteries;

public sealed class Raffle
{
    public int Id { get; set; }
    public int LotteryId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string? StartTime { get; set; }
    public string? EndTime { get; set; }
    public int Modality { get; set; }
    public string? Turn { get; set; }
    public int? Order { get; set; }
    public bool? SalesTriple { get; set; }
    public bool? SalesTerminal { get; set; }
}
