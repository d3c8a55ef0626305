namespace LormeMex.Core.Sales
{
    /// <summary>Answer to a sale: C10, C11, C12, C15 or anything else.</summary>
    public enum SaleOutcome
    {
        Completed,
        Limited,
        NoneAvailable,
        InProgress,
        NotProcessed
    }
}
