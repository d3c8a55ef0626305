namespace LormeMex.Core.Lotteries
{
    /// <summary>Product modalities with their own sale rules.</summary>
    public enum ProductKind
    {
        StylizedLottery = 2
    }
}
