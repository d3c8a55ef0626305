namespace LormeMex.Core.Lotteries
{
    /// <summary>Rows of the raffle board.</summary>
    public enum RaffleBoardItemKind
    {
        ProductHeader,
        AllRaffles,
        Raffle
    }
}
