/*
 * Checks respawning through Harness: the prompt and countdown labels, the health and protection
 * after reviving, where respawning is allowed, the host's refusal sent to the asker alone, and a
 * countdown that outlives its level.
 */
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace ImprovedShop.Tests;

public class RespawnTests
{
    [Fact]
    public void ADeadPlayerInTheTruckRespawnsWithTheHostsHealthAndProtection()
    {
        var me = Harness.Start(RunManager.Level.Truck);
        Plugin.RespawnHealthPercent.Value = 40;
        me.playerHealth.Hurt(100);
        var head = GameAccess.HeadPhysics(GameAccess.DeathHead(me));
        var headStart = head.transform.position.y;

        Assert.Contains("Press T to respawn", Harness.Run(0.1f));
        // With T pressed and 1.5 seconds passed, the countdown shows, the player is still disabled
        // and the head has been lifted.
        Assert.Contains("Respawning in 2...", Harness.Run(1.5f, KeyCode.T));
        Assert.True(GameAccess.IsDisabled(me));
        Assert.True(head.transform.position.y > headStart);

        Harness.Run(1f);
        // Health comes back as 40 from the 40 percent setting, and a hit of 10 right after changes
        // nothing. The percent is set back before the asserts.
        me.playerHealth.Hurt(10);
        Plugin.RespawnHealthPercent.Value = 100;

        Assert.False(GameAccess.IsDisabled(me));
        Assert.Equal(40, me.playerHealth.health);
        Assert.Contains("Alice respawned.", Harness.TakeLog());
    }

    [Fact]
    public void ARefusedRequestIsShownToThePlayerWhoAsked()
    {
        var me = Harness.Start(RunManager.Level.Play);
        me.playerHealth.Hurt(100);

        Assert.Contains("You can only respawn in the shop or the truck.", Harness.Run(0.2f, KeyCode.T));
        Assert.True(GameAccess.IsDisabled(me));

        // The host refuses Bob's request when respawning is off, and tells Bob alone.
        RunManager.instance.ChangeLevel(RunManager.Level.Shop);
        Plugin.RespawnEnabled.Value = false;
        Harness.Bob.playerHealth.Hurt(100);
        Harness.Receive(2, Net.RespawnRequest, 2001);
        Plugin.RespawnEnabled.Value = true;

        // The last sent event is the refusal. Content element 1 holds its message, and the target
        // list is actor 2 alone.
        var (code, content, options) = PhotonNetwork.Sent[^1];
        Assert.Equal(Net.RespawnDenied, code);
        Assert.Equal(new[] { 2 }, options.TargetActors);
        Assert.Equal("Respawning is turned off.", ((object[])content)[1]);
    }

    [Fact]
    public void ARespawnOutlivedByItsLevelRevivesNobodyButEndsTheCountdown()
    {
        var me = Harness.Start(RunManager.Level.Truck);
        me.playerHealth.Hurt(100);
        Harness.Run(0.5f, KeyCode.T);

        Assert.Contains("You're already respawning.", Harness.Run(0.1f, KeyCode.T));

        RunManager.instance.ChangeLevel(RunManager.Level.Shop);
        // The level changes before the countdown ends, so nobody revives, but the finish event is
        // still sent and the prompt comes back.
        var drawn = Harness.Run(2f);

        Assert.True(GameAccess.IsDisabled(me));
        Assert.Equal(Net.RespawnFinish, PhotonNetwork.Sent[^1].Code);
        Assert.Equal("Press T to respawn", drawn[^1]);
    }
}
