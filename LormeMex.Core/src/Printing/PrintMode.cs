namespace LormeMex.Core.Printing
{
    /// <summary>Direct sends ESC/POS bytes to the spooler (recommended); Driver prints through the printer driver.</summary>
    public enum PrintMode
    {
        Direct,
        Driver
    }
}
