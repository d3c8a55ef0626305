namespace LormeMex.Core.Tickets
{
    /// <summary>Sold or deleted tickets of a day.</summary>
    public enum TicketListKind
    {
        Sold,
        Deleted
    }
}
