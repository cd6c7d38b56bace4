using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace ImprovedShop;

/// Raw RaiseEvent plumbing shared by the multiplayer halves of the mod. Payloads travel as object arrays
/// whose first element is a tag that marks them as ours.
internal static class Net
{
    internal const string Tag = "ImprovedShop";

    // Event codes must stay distinct and below 200; Photon keeps 200 and up for its own events.

    /// Respawn events.
    internal const byte RespawnRequest = 186;
    internal const byte RespawnStart = 187;
    internal const byte RespawnFinish = 188;
    internal const byte RespawnDenied = 189;

    /// Item owner events.
    internal const byte OwnerSet = 190;
    internal const byte OwnerCleared = 191;

    /// Sends to the host only.
    internal static void ToHost(byte code, params object[] data) =>
        Send(code, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, data);

    /// Sends to every client, the local one included.
    internal static void ToAll(byte code, params object[] data) =>
        Send(code, new RaiseEventOptions { Receivers = ReceiverGroup.All }, data);

    /// Sends to every client except the local one.
    internal static void ToOthers(byte code, params object[] data) =>
        Send(code, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, data);

    internal static void ToPlayer(int actorNumber, byte code, params object[] data) =>
        Send(code, new RaiseEventOptions { TargetActors = new[] { actorNumber } }, data);

    internal static void Send(byte code, RaiseEventOptions options, object[] data)
    {
        // The tag goes first: data {a, b} becomes {"ImprovedShop", a, b}.
        object[] body = new object[data.Length + 1];
        body[0] = Tag;
        data.CopyTo(body, 1);
        PhotonNetwork.RaiseEvent(code, body, options, SendOptions.SendReliable);
    }

    /// The event's payload minus the tag, or null for an event that isn't ours.
    internal static object[] Read(EventData photonEvent)
    {
        // Rejects payloads that aren't object arrays, are empty, or start with anything but our
        // tag, so other events on the same codes are ignored.
        if (!(photonEvent.CustomData is object[] all) || all.Length == 0 || all[0] as string != Tag)
            return null;

        // A tag-only event yields an empty array, so null always means not ours.
        object[] data = new object[all.Length - 1];
        System.Array.Copy(all, 1, data, 0, data.Length);
        return data;
    }

    /// True for events raised by the host.
    internal static bool FromHost(EventData photonEvent) =>
        PhotonNetwork.MasterClient != null && photonEvent.Sender == PhotonNetwork.MasterClient.ActorNumber;
}
