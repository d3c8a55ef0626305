namespace LormeMex.Core.Updates
{
    /// <summary>Whether an update is offered, and whether it must be installed.</summary>
    public enum UpdateKind
    {
        UpToDate,
        Available,
        Required
    }
}
