/*
 * Checks that items bought in a level stay locked to their buyer. It covers who is logged as buyer
 * at checkout, how claims follow items into later levels, who may grab or toggle a locked item,
 * and how claims travel as Net.OwnerSet and Net.OwnerCleared events. It also checks that claims
 * are dropped on resets, on departures and on scene loads. Each test begins with Harness.Start. It
 * advances time with Run, reads drawn labels from what Run returns and log lines through TakeLog,
 * and finds outgoing events in PhotonNetwork.Sent with SentTo.
 */
using System.Linq;
using System.Text.RegularExpressions;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using static ImprovedShop.Tests.Harness;

namespace ImprovedShop.Tests;

public class OwnershipTests
{
    private const SemiFunc.itemType Tool = SemiFunc.itemType.tool;
    private const SemiFunc.itemType Upgrade = SemiFunc.itemType.item_upgrade;

    /// <summary>
    /// Counts literal, non-overlapping matches, with Regex.Escape stopping characters such as '.'
    /// from acting as patterns. For example, Count("Gun belongs to Bob. Gun belongs to Alice.",
    /// "belongs to") is 2.
    /// </summary>
    private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

    /// <summary>
    /// An event matches on its code and on element 1 of its object[] content, the view id. A
    /// negative actor means a broadcast: no target list and Receivers set to Others. Otherwise the
    /// target list must be exactly that one actor, so an event sent to 2 and 3 together does not
    /// count for 3.
    /// </summary>
    private static bool SentTo(byte code, int viewId, int actor) => PhotonNetwork.Sent.Any(sent =>
        sent.Code == code && (int)((object[])sent.Content)[1] == viewId
        && (actor < 0 ? sent.Options.TargetActors == null && sent.Options.Receivers == ReceiverGroup.Others : sent.Options.TargetActors?.SequenceEqual(new[] { actor }) == true));

    [Fact]
    public void CheckoutRecordsTheLastHolderOfEachItemButNotCarts()
    {
        Start(RunManager.Level.Shop);
        var gun = Spawn("Gun", 401);
        var cart = Spawn("Cart", 402, SemiFunc.itemType.cart);
        var crowbar = Spawn("Crowbar", 403);
        // Grabber view id 1001 stands for Alice and 2001 for Bob, as the log lines below show, so
        // the gun's last holder is Bob even though Alice held it first.
        gun.GrabStartedRPC(1001);
        gun.GrabStartedRPC(2001);
        cart.GrabStartedRPC(1001);
        crowbar.GrabStartedRPC(1001);

        foreach (var item in new[] { gun, cart, crowbar })
        {
            ShopManager.instance.AddToShoppingList(item.GetComponent<ItemAttributes>());
        }

        var extraction = new GameObject("Extraction").AddComponent<ExtractionPoint>();
        // The first call reports only the gun. The second reports the crowbar alone, so the gun is
        // not logged twice and the cart is never logged.
        extraction.DestroyTheFirstPhysObjectsInShopList();
        Assert.Equal("[Info   :ImprovedShop] Bob bought Gun.", TakeLog().Trim());

        extraction.DestroyAllPhysObjectsInShoppingList();
        Assert.Equal("[Info   :ImprovedShop] Alice bought Crowbar.", TakeLog().Trim());
    }

    [Fact]
    public void PlacedItemsGoToWaitingBuyersAndKeepTheirOwnersIntoTheNextLevel()
    {
        var me = Start(RunManager.Level.Play);
        Buy("Gun", Tool, Bob, me, Bob);
        RunManager.instance.ChangeLevel(RunManager.Level.Truck);
        // Two of the three purchases are placed, starting at view id 501. The second placed gun
        // gets Alice's claim, so waiting purchases are matched in the order they were bought.
        Place("Gun", Tool, 2, 501);

        var truck = TakeLog();
        Assert.Contains("Gun belongs to Bob until they pick it up.", truck);
        Assert.Contains("Gun belongs to Alice until they pick it up.", truck);
        // The claim on the first placed gun goes out as a broadcast to all other players.
        Assert.True(SentTo(Net.OwnerSet, 501, -1));

        // Alice's gun is removed; Bob's second purchase was not placed in the truck, so it is dropped.
        StatsManager.instance.ItemRemove("Item Gun/2");
        RunManager.instance.ChangeLevel(RunManager.Level.Play);
        Place("Gun", Tool, 3, 601);

        var level = TakeLog();
        // Three guns are placed but only one claim is made. Bob's first gun carries over, Alice's
        // was removed, and the purchase left out of the truck is gone.
        Assert.Equal(1, Count(level, "belongs to"));
        Assert.Contains("Gun belongs to Bob", level);
    }

    [Fact]
    public void ALockedItemCanOnlyBeGrabbedByItsOwner()
    {
        Start(RunManager.Level.Play);
        var gun = BuyAndPlace("Gun", Tool, Bob)[0];

        // 1001 is refused, which leaves playerGrabbing empty, while 2001 is Bob and gets the gun.
        gun.GrabStartedRPC(1001);
        Assert.Empty(gun.playerGrabbing);
        gun.GrabStartedRPC(2001);
        Assert.Equal(Bob, gun.playerGrabbing.Single().playerAvatar);

        // As a client, the host's claim keeps Alice from grabbing it, and her try says whose it is.
        Start(RunManager.Level.Truck, asHost: false);
        gun = Spawn("Gun", 501);
        Receive(2, Net.OwnerSet, 501, "Item Gun/1", "steam-bob", "Bob", true, false);
        // The refusal text is drawn in the frame where Mouse0 is pressed. Actor 2 acted as host
        // when it sent the claim.
        var drawn = Run(0.1f, KeyCode.Mouse0);

        Assert.False(PhysGrabber.instance.Grab(gun));
        Assert.Contains("That's Bob's. Only they can pick it up until they've grabbed it once.", drawn);
    }

    [Fact]
    public void PickingUpOrEquippingFreesTheItem()
    {
        var me = Start(RunManager.Level.Play);
        var guns = BuyAndPlace("Gun", Tool, Bob, Bob);
        guns[0].GrabStartedRPC(2001);
        guns[1].GetComponent<ItemEquippable>().Equip(me);
        // The half-second frame lets the controller notice the grab and the equip before the log
        // is read.
        Run(0.5f);

        var log = TakeLog();
        Assert.Contains("Bob picked up their Gun.", log);
        Assert.Contains("Bob's Gun was already in Alice's inventory, so it's no longer locked.", log);
        Assert.True(SentTo(Net.OwnerCleared, 501, -1) && SentTo(Net.OwnerCleared, 502, -1));
        // Once freed, the gun Bob bought can be grabbed by the local player.
        Assert.True(PhysGrabber.instance.Grab(guns[0]));
    }

    [Fact]
    public void OnlyTheBuyerCanUseAnUpgradeAndTheOthersKeepTheirOwners()
    {
        var me = Start(RunManager.Level.Play);
        var upgrades = BuyAndPlace("Strength", Upgrade, Bob, me);
        var toggle = upgrades[0].GetComponent<ItemToggle>();

        // 1001 is not the buyer, so the toggle stays off and a label says whose it is.
        toggle.ToggleItem(true, 1001);
        Assert.False(toggle.toggleState);
        Assert.Contains("This upgrade is Bob's. Only they can use it.", Run(0.1f));

        toggle.ToggleItem(true, 2001);
        Assert.True(toggle.toggleState);
        Assert.True(SentTo(Net.OwnerCleared, 501, -1));

        // What is left of the item is named from 1 again in the next level, and is still Alice's.
        TakeLog();
        RunManager.instance.ChangeLevel(RunManager.Level.Play);
        Place("Strength", Upgrade, 1, 601);
        Assert.Contains("Strength belongs to Alice", TakeLog());
    }

    [Fact]
    public void NameTagsShowWhoseEachNearbyItemIs()
    {
        Start(RunManager.Level.Truck, asHost: false);
        // Each tuple holds a steam id, the flag passed in the claim and the spawn distance. The
        // name sent is the id from its seventh character on, so "steam-bob".Substring(6) gives
        // "bob" and the tag reads "bob's".
        var claims = new[] { ("steam-alice", true, 3f), ("steam-bob", true, 3f), ("steam-alice", false, 3f), ("steam-bob", false, 3f), ("steam-carol", true, 15f) };

        for (var i = 0; i < claims.Length; i++)
        {
            Spawn("Gun", 501 + i, distance: claims[i].Item3);
            Receive(2, Net.OwnerSet, 501 + i, "Item Gun/" + (i + 1), claims[i].Item1, claims[i].Item1.Substring(6), claims[i].Item2, true);
        }

        // Claims carrying the local player's steam id read as Yours. Carol's gun at 15 units gets
        // no tag, while the ones at 3 units do.
        Assert.Equal(new[] { "Yours", "bob's", "Your upgrade", "bob's upgrade" }, Run(0.1f).Distinct());

        Plugin.ShowOwnerTags.Value = false;
        var hidden = Run(0.1f);
        // Set back before the assertion, so a failing check can't leave the tags off for other
        // tests.
        Plugin.ShowOwnerTags.Value = true;
        Assert.Empty(hidden);
    }

    [Fact]
    public void AnOwnerGoneForTwentySecondsFreesTheirItems()
    {
        Start(RunManager.Level.Play);
        var gun = BuyAndPlace("Gun", Tool, Bob)[0];
        // Bob is removed from both the game's player list and the room.
        GameDirector.instance.PlayerList.Remove(Bob);
        PhotonNetwork.CurrentRoom.Players.Remove(2);

        // At 19 seconds the gun is still locked. Two more seconds pass the 20-second mark and the
        // release is logged, and one more short frame is needed before a grab succeeds.
        Run(19f);
        Assert.False(PhysGrabber.instance.Grab(gun));
        Run(2f);
        Assert.Contains("Bob left, so the items they bought are free for anyone now.", TakeLog());
        Run(0.3f);
        Assert.True(PhysGrabber.instance.Grab(gun));
    }

    [Fact]
    public void AClientFollowsOnlyTheHostsClaims()
    {
        Start(RunManager.Level.Truck, asHost: false);
        var gun = Spawn("Gun", 501);
        // Actor 3 is not the host, so its claim is ignored. The next event does come from the
        // host, but its first element differs from what Receive sends, so it is ignored too.
        Receive(3, Net.OwnerSet, 501, "Item Gun/1", "steam-carol", "Carol", true, false);
        PhotonNetwork.Receive(new EventData { Code = Net.OwnerSet, Sender = 2, CustomData = new object[] { "AnotherMod", 501, "Item Gun/1", "steam-bob", "Bob", true, false } });
        Run(0.1f);
        Assert.True(PhysGrabber.instance.Grab(gun));

        Receive(2, Net.OwnerSet, 501, "Item Gun/1", "steam-bob", "Bob", true, false);
        // Only the host can clear a claim, so Carol's clear leaves the gun locked.
        Receive(3, Net.OwnerCleared, 501);
        Run(0.1f);
        Assert.False(PhysGrabber.instance.Grab(gun));

        Receive(2, Net.OwnerCleared, 501);
        Run(0.3f);
        Assert.True(PhysGrabber.instance.Grab(gun));
    }

    [Fact]
    public void TheHostResendsClaimsToNewPlayersAndRestoresMissingOnes()
    {
        Start(RunManager.Level.Play);
        var gun = BuyAndPlace("Gun", Tool, Bob)[0];
        PhotonNetwork.CurrentRoom.Players[3] = new Player(3, "Carol");

        // 3.5 seconds after Carol joins, nothing has been sent to her. By 4.5 seconds the claim
        // has gone to her and to Bob, each as the single target of an event.
        Run(3.5f);
        Assert.False(SentTo(Net.OwnerSet, 501, 3));
        Run(1f);
        Assert.True(SentTo(Net.OwnerSet, 501, 3) && SentTo(Net.OwnerSet, 501, 2));

        // The item's physics goes missing for a moment, and its claim comes back with it.
        Object.Destroy(gun);
        Run(0.3f);
        gun.gameObject.AddComponent<PhysGrabObject>();
        Run(0.3f);
        Assert.Contains("Restored Bob's claim on Gun (it had gone missing).", TakeLog());
    }

    [Fact]
    public void ResetsUnlockEverything()
    {
        Start(RunManager.Level.Play);
        BuyAndPlace("Gun", Tool, Bob);
        RunManager.instance.ResetProgress();
        Assert.True(SentTo(Net.OwnerCleared, 501, -1));

        // Cleared so that the next check sees only events caused by turning ownership off.
        PhotonNetwork.Sent.Clear();
        BuyAndPlace("Gun", Tool, Bob);
        Plugin.OwnershipEnabled.Value = false;
        Run(0.3f);
        Plugin.OwnershipEnabled.Value = true;
        Assert.True(SentTo(Net.OwnerCleared, 501, -1));

        // This gun's claim is the only one left to forget, since the earlier ones were already
        // cleared.
        BuyAndPlace("Gun", Tool, Bob);
        RunManager.instance.ChangeLevel(RunManager.Level.Play);
        Assert.Contains("scene loaded, forgetting 1 claim(s) from the last level.", TakeLog());

        // Leaving the room drops the purchases that wait for the truck.
        Buy("Gun", Tool, Bob);
        var room = PhotonNetwork.CurrentRoom;
        // This purchase waits for the truck, but leaving the room and rejoining drops it, so the
        // gun placed afterwards gets no claim.
        PhotonNetwork.LeaveRoom();
        Run(0.1f);
        PhotonNetwork.JoinRoom(room.GetPlayer(1), 1, room.GetPlayer(2));
        RunManager.instance.ChangeLevel(RunManager.Level.Truck);
        TakeLog();
        Place("Gun", Tool, 1, 501);
        Assert.DoesNotContain("belongs to", TakeLog());
    }
}
