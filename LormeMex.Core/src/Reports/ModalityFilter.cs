namespace LormeMex.Core.Reports
{
    /// <summary>Which products a report covers.</summary>
    public enum ModalityFilter
    {
        All,
        Lotteries,
        Animals
    }
}
