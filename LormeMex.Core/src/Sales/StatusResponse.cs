/*
 * Reply to confirm and reverse calls; Status is compared to ConfirmedStatus.
 */
namespace LormeMex.Core.Sales
{
    public sealed class StatusResponse
    {
        public string Status { get; set; }
        public string? Msg { get; set; }
    }
}
