using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

/*
 * Dead players respawn in the shop and the truck.
 *
 * A dead player presses the Respawn key, which asks the host. The host checks the request against
 * its own settings, floats the death head up for its Seconds, then brings the body back and tells
 * everyone, so that the revived player's own client can set its health and protection.
 */
namespace ImprovedShop;

/// <summary>
/// Every client asks, and draws the prompt, the countdown and short messages; only the host decides
/// and revives.
/// </summary>
internal static class Respawn
{
    // How fast the death head floats up while a respawn runs, in metres per second.
    private const float HeadRiseSpeed = 0.3f;

    private const float MessageSeconds = 4f;

    /// <summary>
    /// On the host, the respawns in progress, keyed by the avatar's view ID.
    /// </summary>
    private static readonly Dictionary<int, Pending> pending = new Dictionary<int, Pending>();
    /// <summary>
    /// On every client, when each respawn in progress ends, keyed by the avatar's view ID.
    /// </summary>
    private static readonly Dictionary<int, float> countdowns = new Dictionary<int, float>();
    private static string message;
    private static float messageUntil;
    private static GUIStyle promptStyle;
    private static int promptFontSize;

    private static bool InMultiplayerRoom =>
        GameManager.instance != null && GameManager.Multiplayer() && PhotonNetwork.InRoom;

    internal static void Tick()
    {
        if (!InMultiplayerRoom)
        {
            // Leaving multiplayer or the room drops every respawn in progress and the message on screen.
            pending.Clear();
            countdowns.Clear();
            messageUntil = 0f;
            return;
        }

        var me = Ownership.LocalAvatar();

        // The host's own press takes the same way as anyone else's, so the host's checks apply to it.
        if (GameAccess.IsDisabled(me) && Input.GetKeyDown(Plugin.RespawnKey.Value))
        {
            Net.ToHost(Net.RespawnRequest, me.photonView.ViewID);
        }

        if (PhotonNetwork.IsMasterClient)
        {
            HostTick();
        }
    }

    private static void HostTick()
    {
        // A copy, because each finished respawn is removed inside the loop.
        foreach (var entry in new List<KeyValuePair<int, Pending>>(pending))
        {
            var respawn = entry.Value;

            if (Time.unscaledTime < respawn.EndsAt)
            {
                var head = GameAccess.HeadPhysics(GameAccess.DeathHead(respawn.Avatar));

                if (head != null)
                {
                    head.transform.position += Vector3.up * (HeadRiseSpeed * Time.deltaTime);
                }

                continue;
            }

            pending.Remove(entry.Key);

            // A player who is no longer dead, or a level that changed meanwhile, gets no revive, but
            // every client is still told, so that all of them clear the countdown.
            if (GameAccess.IsDisabled(respawn.Avatar) && LevelGenerator.Instance == respawn.Level)
            {
                respawn.Avatar.Revive(false);
                Plugin.Log.LogInfo(Ownership.PlayerName(respawn.Avatar) + " respawned.");
            }

            Net.ToAll(Net.RespawnFinish, entry.Key, Plugin.RespawnHealthPercent.Value, Plugin.RespawnProtectionSeconds.Value);
        }
    }

    internal static void OnEvent(EventData photonEvent)
    {
        var code = photonEvent.Code;

        if (code < Net.RespawnRequest || code > Net.RespawnDenied)
        {
            return;
        }

        var data = Net.Read(photonEvent);

        if (data == null || data.Length < 1)
        {
            return;
        }

        if (code == Net.RespawnRequest)
        {
            if (PhotonNetwork.IsMasterClient && data[0] is int requested)
            {
                Request(requested, photonEvent.Sender);
            }

            return;
        }

        // Start, finish and denied are taken only from the host.
        if (!Net.FromHost(photonEvent))
        {
            return;
        }

        if (code == Net.RespawnDenied)
        {
            if (data[0] is string reason)
            {
                ShowMessage(reason);
            }

            return;
        }

        if (!(data[0] is int viewId))
        {
            return;
        }

        if (code == Net.RespawnStart)
        {
            if (data.Length >= 2 && data[1] is float seconds)
            {
                countdowns[viewId] = Time.unscaledTime + seconds;
            }

            return;
        }

        countdowns.Remove(viewId);
        var me = Ownership.LocalAvatar();

        // Only the revived player's own client sets its health and protection, from the host's values.
        if (me == null || me.photonView.ViewID != viewId || GameAccess.IsDisabled(me) || data.Length < 3 || !(data[1] is int percent) || !(data[2] is float protection))
        {
            return;
        }

        me.playerHealth.health = System.Math.Max(1, GameAccess.MaxHealth(me.playerHealth) * percent / 100);
        me.playerHealth.InvincibleSet(protection);
    }

    private static void Request(int viewId, int sender)
    {
        var view = PhotonView.Find(viewId);
        var avatar = view != null ? view.GetComponent<PlayerAvatar>() : null;
        var refusal = Refusal(avatar, sender);

        if (refusal != null)
        {
            Net.ToPlayer(sender, Net.RespawnDenied, refusal);
            return;
        }

        var seconds = Plugin.RespawnSeconds.Value;
        pending[viewId] = new Pending
        {
            Avatar = avatar,
            Level = LevelGenerator.Instance,
            EndsAt = Time.unscaledTime + seconds
        };

        Net.ToAll(Net.RespawnStart, viewId, seconds);
        Plugin.Log.LogInfo(Ownership.PlayerName(avatar) + " is respawning in " + seconds.ToString("0.#") + "s.");
    }

    /// <summary>
    /// Checked on the host, with its own settings. Null when the respawn may start.
    /// </summary>
    private static string Refusal(PlayerAvatar avatar, int sender)
    {
        if (!Plugin.RespawnEnabled.Value)
        {
            return "Respawning is turned off.";
        }

        if (!GameAccess.RespawnSupported)
        {
            return "Respawning doesn't work with this version of the game.";
        }

        if (!SemiFunc.RunIsShop() && !SemiFunc.RunIsLobby())
        {
            return "You can only respawn in the shop or the truck.";
        }

        if (SemiFunc.RunIsShop() ? !Plugin.RespawnInShop.Value : !Plugin.RespawnInTruck.Value)
        {
            return SemiFunc.RunIsShop() ? "Respawning in the shop is turned off." : "Respawning in the truck is turned off.";
        }

        if (GameAccess.IsRestarting(RunManager.instance))
        {
            return "The level is changing.";
        }

        // A request for an avatar that isn't the sender's is refused the same way as one for a live player.
        if (avatar == null || avatar.photonView.Owner == null || avatar.photonView.Owner.ActorNumber != sender || !GameAccess.IsDisabled(avatar) || !GameAccess.HeadTriggered(GameAccess.DeathHead(avatar)))
        {
            return "Only a dead player can respawn.";
        }

        return pending.ContainsKey(avatar.photonView.ViewID) ? "You're already respawning." : null;
    }

    /// <summary>
    /// Shows the text on screen for a few seconds, above the respawn prompt.
    /// </summary>
    internal static void ShowMessage(string text)
    {
        message = text;
        messageUntil = Time.unscaledTime + MessageSeconds;
    }

    internal static void DrawPrompt()
    {
        if (Event.current.type != EventType.Repaint)
        {
            return;
        }

        if (Time.unscaledTime < messageUntil)
        {
            DrawLine(message, 0.6f);
        }

        var me = Ownership.LocalAvatar();

        if (!InMultiplayerRoom || !GameAccess.IsDisabled(me) || !(SemiFunc.RunIsShop() || SemiFunc.RunIsLobby()))
        {
            return;
        }

        // The dead player sees the countdown instead of the prompt while a respawn runs.
        DrawLine(countdowns.TryGetValue(me.photonView.ViewID, out var endsAt)
            ? "Respawning in " + System.Math.Max(1, (int)System.Math.Ceiling(endsAt - Time.unscaledTime)) + "..."
            : "Press " + Plugin.RespawnKey.Value + " to respawn", 0.7f);
    }

    /// <summary>
    /// Draws one centred line at that fraction of the screen's height.
    /// </summary>
    private static void DrawLine(string text, float height)
    {
        // Font size follows screen height, as for the name tags.
        var fontSize = Mathf.Clamp(Screen.height / 40, 12, 32);

        if (promptStyle == null || promptFontSize != fontSize)
        {
            promptFontSize = fontSize;
            promptStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = fontSize,
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold
            };
        }

        GUI.Label(new Rect(0f, Screen.height * height - fontSize, Screen.width, fontSize * 2f), text, promptStyle);
    }

    private sealed class Pending
    {
        public PlayerAvatar Avatar;
        public LevelGenerator Level;
        public float EndsAt;
    }
}
