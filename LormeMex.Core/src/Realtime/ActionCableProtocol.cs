/*
 * Builds and reads Action Cable JSON frames: the channel identifier and subscribe command going
 * out, and incoming frames classified by their type field, with the closed raffle id taken from
 * message payloads.
 */
using Newtonsoft.Json.Linq;

namespace LormeMex.Core.Realtime;

public static class ActionCableProtocol
{
    public const string SubProtocol = "actioncable-v1-json";

    public static string Identifier(string channel)
    {
        var identifier = new JObject { ["channel"] = channel };
        return identifier.ToString(Newtonsoft.Json.Formatting.None);
    }

    public static string SubscribeCommand(string channel)
    {
        // The identifier is embedded as a serialized JSON string, not as a nested object.
        var command = new JObject { ["command"] = "subscribe", ["identifier"] = Identifier(channel) };
        return command.ToString(Newtonsoft.Json.Formatting.None);
    }

    public static CableFrame Parse(string text)
    {
        JObject token;
        try { token = JObject.Parse(text); }
        catch (Newtonsoft.Json.JsonReaderException) { return new CableFrame(CableFrameType.Unknown); }

        // Frames without a type are channel broadcasts; they become Message frames only when they
        // carry a message field.
        return token.Value<string>("type") switch
        {
            "welcome" => new CableFrame(CableFrameType.Welcome),
            "ping" => new CableFrame(CableFrameType.Ping),
            "confirm_subscription" => new CableFrame(CableFrameType.ConfirmSubscription),
            "reject_subscription" => new CableFrame(CableFrameType.RejectSubscription),
            "disconnect" => new CableFrame(CableFrameType.Disconnect),
            null => token["message"] is { } message ? new CableFrame(CableFrameType.Message, message) : new CableFrame(CableFrameType.Unknown),
            _ => new CableFrame(CableFrameType.Unknown),
        };
    }

    public static int? ClosedRaffleId(JToken? message)
    {
        var data = message?["data"];
        // Only a cmd of exactly CLOSE_RAFFLE counts, and raffle_id may be a number or a numeric
        // string: both 12 and "12" give 12, and anything else gives null.
        if (data is null || !string.Equals(data.Value<string>("cmd"), "CLOSE_RAFFLE", StringComparison.Ordinal))
            return null;
        return int.TryParse((data["raffle_id"])?.ToString(), out var raffleId) ? raffleId : null;
    }
}

public sealed class CableFrame(CableFrameType type, JToken? message = null)
{
    public CableFrameType Type { get; } = type;
    public JToken? Message { get; } = message;
}
