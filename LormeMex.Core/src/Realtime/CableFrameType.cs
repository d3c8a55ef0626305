namespace LormeMex.Core.Realtime
{
    /// <summary>Kinds of Action Cable frame.</summary>
    public enum CableFrameType
    {
        Unknown,
        Welcome,
        Ping,
        ConfirmSubscription,
        RejectSubscription,
        Disconnect,
        Message
    }
}
