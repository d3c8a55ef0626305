namespace LormeMex.Desktop.Ui;

/// <summary>The ten operations of the action grid and their shortcuts.</summary>
internal enum OperationKind
{
    Replenish,
    Delete,
    Winners,
    Pay,
    CloseBox,
    LastTicket,
    Results,
    Tickets,
    Bills,
    Sales
}
