/*
 * Tracks on the host which player bought each shop item, and locks the item to that buyer in the
 * next level; every client applies the locks the host sends. At checkout the host pairs each
 * shopping-list entry with the avatar that last held it. ItemBought turns each matched purchase
 * into an Owner queued under the item name. ItemNamed hands queued owners to item instances as
 * they appear in a level, creating claims that are broadcast. HostTick watches claims for pickup,
 * destruction or a departed owner and sends changes; clients mirror claims in OnEvent, disable
 * grabbing in LockTick, show a hint on refused grabs and draw owner tags.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

/*
 * First buyer owns what they buy.
 *
 * A shop item can only be picked up by the person who bought it, until that person
 * has picked it up once. After that anyone can pick it up. Carts and power crystals
 * are exempt. Upgrades can also be locked so that only their buyer can use them.
 *
 * The bill already says who bought what: the host keeps ShopManager.shoppingList, one
 * entry per item in buy order, and every item is bought on its own, so the two match
 * up in order.
 */
namespace ImprovedShop;

internal static class Ownership
{
    // How long an owner can be missing from the level before what they bought is
    // given up as theirs and anyone can pick it up.
    private const float OwnerGoneSeconds = 20f;

    /// <summary>
    /// Throttles HostTick, and LockTick also uses it as the grab-disable duration, so each lock
    /// lasts this long and is renewed on the next Tick while the claim remains.
    /// </summary>
    private const float HostCheckInterval = 0.25f;

    /// <summary>
    /// Tags farther than this from the camera are skipped, and DrawTags fades them out over the
    /// last 3 units: at distance 8.5 the alpha is (10 - 8.5) / 3 = 0.5.
    /// </summary>
    private const float TagRange = 10f;

    /// <summary>
    /// Length of the ray GrabHint casts from the camera when the grab key is pressed.
    /// </summary>
    private const float GrabHintRange = 5f;

    /// <summary>
    /// Claim payload, in this order: view id, instance name, Steam id, player name, grab lock, use
    /// lock; SendClaim and OnEvent must agree on it.
    /// </summary>
    private const byte ClaimEvent = Net.OwnerSet;

    /// <summary>
    /// Payload is only the view id of the claim to drop.
    /// </summary>
    private const byte UnclaimEvent = Net.OwnerCleared;

    /// <summary>
    /// Each scheduled player gets one full resend of all claims per entry here, 4 and 12 seconds
    /// later, so a client that missed a live broadcast still gets the locks.
    /// </summary>
    private static readonly float[] ResendDelays = { 4f, 12f };

    /// <summary>
    /// The current level is identified by its LevelGenerator instance; a different instance makes
    /// StartLevelIfNew advance levelCount.
    /// </summary>
    private static LevelGenerator levelToken;
    /// <summary>
    /// Compared with Owner.BoughtInLevel to expire purchases that were not placed in the following
    /// level.
    /// </summary>
    private static int levelCount;
    /// <summary>
    /// Generator for which ResendWhenLevelReady already scheduled resends, so that happens once per
    /// level.
    /// </summary>
    private static LevelGenerator claimsSentFor;
    /// <summary>
    /// Snapshot from CheckoutStarting of item name and last holder; ItemBought consumes one entry
    /// per purchase. Null outside a checkout.
    /// </summary>
    private static List<KeyValuePair<string, PlayerAvatar>> checkout;
    private static float nextHostCheck;
    /// <summary>
    /// Keeps the grab hint to at most one every 2 seconds.
    /// </summary>
    private static float nextGrabHint;
    /// <summary>
    /// Cached label styles, rebuilt only when the computed font size changes.
    /// </summary>
    private static GUIStyle tagStyle;
    private static GUIStyle tagShadowStyle;
    private static int tagFontSize;
    /// <summary>
    /// Keeps the refused-grab debug log to at most one every 2 seconds.
    /// </summary>
    private static float nextRefusalLog;

    /// <summary>
    /// Instance name to owner; kept across levels so an item carried into the next level keeps its
    /// buyer.
    /// </summary>
    private static readonly Dictionary<string, Owner> owners = new Dictionary<string, Owner>();
    /// <summary>
    /// Item name (text before the slash) to owners not yet given an instance, oldest purchase
    /// first.
    /// </summary>
    private static readonly Dictionary<string, Queue<Owner>> waiting = new Dictionary<string, Queue<Owner>>();
    /// <summary>
    /// Instance names seen in the last level; StartLevelIfNew swaps nextLevelNames into it when a
    /// new level begins.
    /// </summary>
    private static HashSet<string> previousLevelNames = new HashSet<string>();
    private static HashSet<string> nextLevelNames = new HashSet<string>();
    /// <summary>
    /// Instance name to owner for items seen in the current level, with null meaning unowned; used
    /// by RestoreClaims and RepackForNextLevel.
    /// </summary>
    private static readonly Dictionary<string, Owner> levelItems = new Dictionary<string, Owner>();
    private static readonly Dictionary<string, int> levelViews = new Dictionary<string, int>();
    /// <summary>
    /// View id to the avatar that last grabbed it in the shop, a fallback when the game keeps no
    /// last holder.
    /// </summary>
    private static readonly Dictionary<int, PlayerAvatar> shopHolders = new Dictionary<int, PlayerAvatar>();
    /// <summary>
    /// Actor numbers already given resends by ResendToNewPlayers.
    /// </summary>
    private static readonly HashSet<int> seenActors = new HashSet<int>();
    /// <summary>
    /// Pending resends as actor number and unscaled due time.
    /// </summary>
    private static readonly List<KeyValuePair<int, float>> resends = new List<KeyValuePair<int, float>>();
    /// <summary>
    /// View id to claim. On the host this is the authoritative set; on clients it is rebuilt from
    /// host events.
    /// </summary>
    private static readonly Dictionary<int, Claim> claims = new Dictionary<int, Claim>();

    /// <summary>
    /// Host-side bookkeeping runs only on the master client in a multiplayer game with the feature
    /// switched on.
    /// </summary>
    private static bool HostActive =>
        PhotonNetwork.IsMasterClient && GameManager.instance != null && GameManager.Multiplayer() && Plugin.OwnershipEnabled.Value;

    /// <summary>
    /// True in lobby or regular level scenes, and never in the shop or arena.
    /// </summary>
    private static bool InPlayLevel =>
        !SemiFunc.RunIsShop() && !SemiFunc.RunIsArena() && (SemiFunc.RunIsLobby() || SemiFunc.RunIsLevel());

    /// <summary>
    /// The level counts as ready only once the game director is in its Main state and the run is
    /// not restarting.
    /// </summary>
    private static bool LevelReady =>
        RunManager.instance != null && !GameAccess.IsRestarting(RunManager.instance) && GameDirector.instance != null && GameDirector.instance.currentState == GameDirector.gameState.Main;

    /// <summary>
    /// Runs on every machine: the host checks claims at most every 0.25 s, while lock enforcement
    /// runs on each call, including on the host.
    /// </summary>
    internal static void Tick()
    {
        // Leaving multiplayer or the room drops all ownership state.
        if (GameManager.instance == null || !GameManager.Multiplayer() || !PhotonNetwork.InRoom)
        {
            ResetAll();
            return;
        }

        if (PhotonNetwork.IsMasterClient && Time.unscaledTime >= nextHostCheck)
        {
            nextHostCheck = Time.unscaledTime + HostCheckInterval;
            HostTick();
        }

        LockTick();
    }

    /// <summary>
    /// Claims name view ids that belong to the old scene, so they are dropped; owners, queues and
    /// level names survive so the next level can reassign them.
    /// </summary>
    internal static void OnSceneLoaded()
    {
        if (claims.Count > 0)
        {
            Plugin.Log.LogDebug($"Buyer owns it: scene loaded, forgetting {claims.Count} claim(s) from the last level.");
        }

        claims.Clear();
        shopHolders.Clear();
    }

    /// <summary>
    /// Returns early when none of the checked collections hold anything, so calling it every tick
    /// outside a room costs little.
    /// </summary>
    private static void ResetAll()
    {
        if (owners.Count == 0 && waiting.Count == 0 && claims.Count == 0 && seenActors.Count == 0 && levelItems.Count == 0 && previousLevelNames.Count == 0 && nextLevelNames.Count == 0 && shopHolders.Count == 0)
        {
            return;
        }

        shopHolders.Clear();
        owners.Clear();
        waiting.Clear();
        previousLevelNames.Clear();
        nextLevelNames.Clear();
        levelItems.Clear();
        levelViews.Clear();
        levelToken = null;
        claimsSentFor = null;
        checkout = null;
        seenActors.Clear();
        resends.Clear();
        claims.Clear();
    }

    /// <summary>
    /// The host must tell clients to drop their claims before claims is cleared, or the unclaim
    /// events would never be sent. Actor tracking, pending resends and levelCount are left as they
    /// are.
    /// </summary>
    internal static void ResetRun()
    {
        if (PhotonNetwork.IsMasterClient)
        {
            ClearClaimsForEveryone();
        }

        shopHolders.Clear();
        owners.Clear();
        waiting.Clear();
        previousLevelNames.Clear();
        nextLevelNames.Clear();
        levelItems.Clear();
        levelViews.Clear();
        levelToken = null;
        claims.Clear();
    }

    /// <summary>
    /// checkout is reset first, so a disabled or non-host session never matches purchases. With
    /// firstOnly, a list of three entries gives one snapshot entry, and an empty list gives none.
    /// </summary>
    internal static void CheckoutStarting(bool firstOnly)
    {
        checkout = null;

        if (!HostActive || ShopManager.instance == null)
        {
            return;
        }

        var list = GameAccess.ShoppingList(ShopManager.instance);

        if (list == null)
        {
            return;
        }

        checkout = new List<KeyValuePair<string, PlayerAvatar>>();
        var count = firstOnly ? Mathf.Min(1, list.Count) : list.Count;

        for (var i = 0; i < count; i++)
        {
            var attributes = list[i];

            if (attributes == null || attributes.item == null)
            {
                continue;
            }

            // The buyer is whoever last held the item in the shop; null when nobody did, and
            // ItemBought then skips it.
            checkout.Add(new KeyValuePair<string, PlayerAvatar>(attributes.item.name, LastHolderInShop(attributes.GetComponent<PhysGrabObject>())));
        }
    }

    /// <summary>
    /// Shop only; each grab overwrites the entry, so the most recent grabber wins.
    /// </summary>
    internal static void ItemGrabbed(PhysGrabObject item, int grabberViewId)
    {
        if (!HostActive || item == null || !SemiFunc.RunIsShop())
        {
            return;
        }

        var photon = item.GetComponent<PhotonView>();
        var grabberView = PhotonView.Find(grabberViewId);
        var grabber = grabberView != null ? grabberView.GetComponent<PhysGrabber>() : null;

        if (photon != null && grabber != null && grabber.playerAvatar != null)
        {
            shopHolders[photon.ViewID] = grabber.playerAvatar;
        }
    }

    /// <summary>
    /// Prefers the game's own last holder and falls back to the grab recorded by ItemGrabbed.
    /// </summary>
    private static PlayerAvatar LastHolderInShop(PhysGrabObject item)
    {
        var holder = GameAccess.LastHolder(item);

        if (holder != null || item == null)
        {
            return holder;
        }

        var photon = item.GetComponent<PhotonView>();

        if (photon != null && shopHolders.TryGetValue(photon.ViewID, out var seen) && seen != null)
        {
            return seen;
        }

        return null;
    }

    internal static void CheckoutDone()
    {
        checkout = null;
    }

    /// <summary>
    /// Takes the first checkout entry with the same name and removes it, so identical items bought
    /// in a row map in order: entries A then B for one item give A on the first call and B on the
    /// second. The entry is consumed even when the buyer is then skipped for having no Steam id or
    /// for buying a cart or power crystal.
    /// </summary>
    internal static void ItemBought(string itemName)
    {
        if (checkout == null || string.IsNullOrEmpty(itemName))
        {
            return;
        }

        var index = checkout.FindIndex(entry => entry.Key == itemName);

        if (index < 0)
        {
            return;
        }

        var buyer = checkout[index].Value;
        checkout.RemoveAt(index);

        if (buyer == null || !Ownable(itemName))
        {
            return;
        }

        var steamId = SemiFunc.PlayerGetSteamID(buyer);

        if (string.IsNullOrEmpty(steamId))
        {
            return;
        }

        if (!waiting.TryGetValue(itemName, out var queue))
        {
            queue = new Queue<Owner>();
            waiting[itemName] = queue;
        }

        queue.Enqueue(new Owner
        {
            SteamId = steamId,
            Name = PlayerName(buyer),
            BoughtInLevel = levelCount
        });

        Plugin.Log.LogInfo(PlayerName(buyer) + " bought " + DisplayName(itemName) + ".");
    }

    /// <summary>
    /// Items missing from the item dictionary count as not ownable.
    /// </summary>
    private static bool Ownable(string itemName)
    {
        if (StatsManager.instance == null || !StatsManager.instance.itemDictionary.TryGetValue(itemName, out var item) || item == null)
        {
            return false;
        }

        return item.itemType != SemiFunc.itemType.cart && item.itemType != SemiFunc.itemType.power_crystal;
    }

    /// <summary>
    /// Called as an item instance gets its name in a level. An instance seen last level keeps its
    /// existing owner; a new instance takes the oldest queued owner for its item name.
    /// </summary>
    internal static void ItemNamed(string name, int viewId)
    {
        if (!HostActive || string.IsNullOrEmpty(name) || viewId <= 0 || !InPlayLevel)
        {
            return;
        }

        if (GameAccess.IsRestarting(RunManager.instance))
        {
            Plugin.Log.LogDebug($"Buyer owns it: ignored {name} (view {viewId}), named while the level is changing.");
            return;
        }

        // Must run before the lookups so previousLevelNames refers to the level just left.
        StartLevelIfNew();

        var itemName = ItemNameOf(name);
        Owner owner = null;

        if (previousLevelNames.Contains(name))
        {
            owners.TryGetValue(name, out owner);
        }
        else
        {
            // A new instance drops any stale owner left under the same name.
            owners.Remove(name);

            if (waiting.TryGetValue(itemName, out var queue) && queue.Count > 0)
            {
                owner = queue.Dequeue();
                owners[name] = owner;
            }
        }

        // Recorded even with no owner, so RepackForNextLevel and nextLevelNames still count the
        // instance.
        levelItems[name] = owner;
        levelViews[name] = viewId;
        nextLevelNames.Add(name);

        Plugin.Log.LogDebug($"Buyer owns it: {name} (view {viewId}) appeared; {(previousLevelNames.Contains(name) ? "was here last level" : "new")}, owner {(owner != null ? owner.Name : "none")}.");

        if (owner != null)
        {
            AddClaim(viewId, name, owner);
            Plugin.Log.LogInfo(DisplayName(itemName) + " belongs to " + owner.Name + " until they pick it up.");
        }
    }

    /// <summary>
    /// Only one level's worth of purchases is kept waiting. When levelCount becomes 5, entries
    /// bought in level 3 are dropped and those from level 4 are kept.
    /// </summary>
    private static void StartLevelIfNew()
    {
        var generator = LevelGenerator.Instance;

        if (generator == null || generator == levelToken)
        {
            return;
        }

        levelToken = generator;
        levelCount++;
        previousLevelNames = nextLevelNames;
        nextLevelNames = new HashSet<string>();
        levelItems.Clear();
        levelViews.Clear();

        // Purchases that weren't placed in the level right after they were bought are dropped.
        foreach (var queue in waiting.Values)
        {
            // Peek is enough because queues are filled in purchase order and levelCount only
            // grows, so BoughtInLevel never decreases along a queue.
            while (queue.Count > 0 && queue.Peek().BoughtInLevel < levelCount - 1)
            {
                queue.Dequeue();
            }
        }
    }

    /// <summary>
    /// A claim is kept only if it locks something: grab stays locked until the owner has picked the
    /// item up, and use is locked for upgrades when the option is on. It replaces any claim on the
    /// same view id.
    /// </summary>
    private static void AddClaim(int viewId, string name, Owner owner)
    {
        var photon = PhotonView.Find(viewId);

        if (photon == null)
        {
            return;
        }

        var isUpgrade = photon.GetComponent<ItemUpgrade>() != null;

        var claim = new Claim
        {
            ViewId = viewId,
            InstanceName = name,
            SteamId = owner.SteamId,
            Name = owner.Name,
            GrabLocked = !owner.PickedUp,
            UseLocked = isUpgrade && Plugin.LockUpgrades.Value,
            Owner = owner
        };

        if (!claim.GrabLocked && !claim.UseLocked)
        {
            return;
        }

        claims[viewId] = claim;
        SendClaim(claim, -1);
    }

    /// <summary>
    /// An actor of -1 broadcasts to everyone else. The Owner reference and missing timer stay on
    /// the host.
    /// </summary>
    private static void SendClaim(Claim claim, int actor)
    {
        var data = new object[] { claim.ViewId, claim.InstanceName, claim.SteamId, claim.Name, claim.GrabLocked, claim.UseLocked };

        if (actor >= 0)
        {
            Net.ToPlayer(actor, ClaimEvent, data);
            return;
        }

        Net.ToOthers(ClaimEvent, data);
    }

    /// <summary>
    /// Clients are told only when the host actually held a claim for that view.
    /// </summary>
    private static void RemoveClaim(int viewId)
    {
        if (claims.Remove(viewId))
        {
            Net.ToOthers(UnclaimEvent, new object[] { viewId });
        }
    }

    private static void ClearClaimsForEveryone()
    {
        // Keys are copied because RemoveClaim changes claims.
        foreach (var viewId in new List<int>(claims.Keys))
        {
            RemoveClaim(viewId);
        }
    }

    /// <summary>
    /// Only the name maps are updated; a claim on the removed item stays until HostTick finds its
    /// view gone.
    /// </summary>
    internal static void ItemRemoved(string instanceName)
    {
        if (!PhotonNetwork.IsMasterClient || string.IsNullOrEmpty(instanceName))
        {
            return;
        }

        owners.Remove(instanceName);
        levelItems.Remove(instanceName);
        nextLevelNames.Remove(instanceName);
    }

    /// <summary>
    /// Using an upgrade always ends its claim; the remaining owners are then repacked if the
    /// instance belonged to this level.
    /// </summary>
    internal static void UpgradeUsed(ItemUpgrade upgrade)
    {
        if (!PhotonNetwork.IsMasterClient || upgrade == null)
        {
            return;
        }

        var photon = upgrade.GetComponent<PhotonView>();

        if (photon != null)
        {
            RemoveClaim(photon.ViewID);
        }

        var instanceName = GameAccess.InstanceName(upgrade.GetComponent<ItemAttributes>());

        if (string.IsNullOrEmpty(instanceName) || !levelItems.Remove(instanceName))
        {
            return;
        }

        RepackForNextLevel(ItemNameOf(instanceName));
    }

    // Once an upgrade is used, the remaining instances of that item are renumbered by the
    // game, so the owners still waiting are moved onto the names that are left, in order.
    private static void RepackForNextLevel(string itemName)
    {
        if (StatsManager.instance == null)
        {
            return;
        }

        // Gathers every instance name of this item from StatsManager.item, in that dictionary's
        // enumeration order.
        var names = new List<string>();

        foreach (var key in StatsManager.instance.item.Keys)
        {
            if (key.Contains("/") && ItemNameOf(key) == itemName)
            {
                names.Add(key);
            }
        }

        // Owners of instances still listed in levelItems; the used instance was removed by the
        // caller and so is not included.
        var kept = new List<Owner>();

        foreach (var name in names)
        {
            if (levelItems.TryGetValue(name, out var owner))
            {
                kept.Add(owner);
            }
        }

        foreach (var name in names)
        {
            owners.Remove(name);
            nextLevelNames.Remove(name);
        }

        // Owners are laid onto names by position. With names X/1 and X/2 and only X/2 still listed
        // with owner B, kept is [B], so X/1 gets B and is marked as present for the next level.
        for (var i = 0; i < kept.Count && i < names.Count; i++)
        {
            nextLevelNames.Add(names[i]);

            if (kept[i] != null)
            {
                owners[names[i]] = kept[i];
            }
        }
    }

    /// <summary>
    /// Turning the feature off clears every claim for all players. Otherwise resends are scheduled,
    /// missing claims restored, then each claim is checked.
    /// </summary>
    private static void HostTick()
    {
        if (!Plugin.OwnershipEnabled.Value)
        {
            if (claims.Count > 0)
            {
                ClearClaimsForEveryone();
            }

            return;
        }

        ResendToNewPlayers();

        if (LevelReady && InPlayLevel)
        {
            RestoreClaims();
            ResendWhenLevelReady();
        }

        if (claims.Count == 0 || !LevelReady)
        {
            return;
        }

        // Changes are collected first and applied after the loop, because the methods that apply
        // them modify claims.
        var gone = new List<int>();
        var pickedUp = new List<Claim>();
        var left = new List<Owner>();

        foreach (var claim in claims.Values)
        {
            var photon = PhotonView.Find(claim.ViewId);
            var physics = photon != null ? photon.GetComponent<PhysGrabObject>() : null;

            // Claims whose view or physics object no longer exists are dropped.
            if (physics == null)
            {
                gone.Add(claim.ViewId);
                Plugin.Log.LogInfo(claim.Name + "'s " + DisplayName(ItemNameOf(claim.InstanceName)) + " is gone (used up or destroyed).");
                continue;
            }

            var avatar = SemiFunc.PlayerAvatarGetFromSteamID(claim.SteamId);

            // A missing owner starts a timer; once it passes 20 s the owner is queued once to be
            // released. Missing since t=100 means release on the first check after t=120.
            if (avatar == null)
            {
                if (claim.OwnerMissingSince < 0f)
                {
                    claim.OwnerMissingSince = Time.time;
                }
                else if (Time.time - claim.OwnerMissingSince > OwnerGoneSeconds && !left.Contains(claim.Owner))
                {
                    left.Add(claim.Owner);
                }

                continue;
            }

            // The timer restarts from scratch if the owner returns.
            claim.OwnerMissingSince = -1f;

            // Use-only claims need no pickup watch.
            if (!claim.GrabLocked)
            {
                continue;
            }

            if (IsHeldBy(physics, avatar))
            {
                pickedUp.Add(claim);
                continue;
            }

            // An item already in an inventory counts as picked up if the owner has it; in someone
            // else's inventory the claim is dropped and the owner forgotten.
            var equippable = photon.GetComponent<ItemEquippable>();

            if (equippable == null || !GameAccess.IsEquipped(equippable))
            {
                continue;
            }

            var holder = equippable.GetOwnerPlayerAvatar();

            if (holder == avatar)
            {
                pickedUp.Add(claim);
            }
            else
            {
                gone.Add(claim.ViewId);
                Forget(claim.Owner);
                Plugin.Log.LogWarning(claim.Name + "'s " + DisplayName(ItemNameOf(claim.InstanceName)) + " was already in " + PlayerName(holder) + "'s inventory, so it's no longer locked.");
            }
        }

        foreach (var viewId in gone)
        {
            RemoveClaim(viewId);
        }

        foreach (var claim in pickedUp)
        {
            OwnerPickedUp(claim);
        }

        foreach (var owner in left)
        {
            OwnerLeft(owner);
        }
    }

    /// <summary>
    /// Recreates claims for owned items of this level that have none, for example after
    /// OnSceneLoaded cleared them, provided the view still carries the same instance name.
    /// </summary>
    private static void RestoreClaims()
    {
        List<KeyValuePair<string, Owner>> missing = null;

        foreach (var entry in levelItems)
        {
            if (entry.Value == null || !levelViews.TryGetValue(entry.Key, out var viewId) || claims.ContainsKey(viewId))
            {
                continue;
            }

            var photon = PhotonView.Find(viewId);
            var attributes = photon != null ? photon.GetComponent<ItemAttributes>() : null;

            if (attributes == null || GameAccess.InstanceName(attributes) != entry.Key)
            {
                continue;
            }

            if (missing == null)
            {
                missing = new List<KeyValuePair<string, Owner>>();
            }

            missing.Add(entry);
        }

        if (missing == null)
        {
            return;
        }

        foreach (var entry in missing)
        {
            AddClaim(levelViews[entry.Key], entry.Key, entry.Value);
            Plugin.Log.LogInfo("Restored " + entry.Value.Name + "'s claim on " + DisplayName(ItemNameOf(entry.Key)) + " (it had gone missing).");
        }
    }

    /// <summary>
    /// Runs once per generator and schedules the two delayed resends for every other player in the
    /// room.
    /// </summary>
    private static void ResendWhenLevelReady()
    {
        var generator = LevelGenerator.Instance;

        if (generator == null || generator == claimsSentFor)
        {
            return;
        }

        claimsSentFor = generator;

        foreach (var player in PhotonNetwork.PlayerListOthers)
        {
            foreach (var delay in ResendDelays)
            {
                resends.Add(new KeyValuePair<int, float>(player.ActorNumber, Time.unscaledTime + delay));
            }
        }
    }

    private static bool IsHeldBy(PhysGrabObject physics, PlayerAvatar avatar)
    {
        foreach (var grabber in physics.playerGrabbing)
        {
            if (grabber != null && grabber.playerAvatar == avatar)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The guard skips claims already removed earlier in the same tick. PickedUp is set on the
    /// shared Owner, so later claims for it never grab-lock. An upgrade that is still use-locked
    /// keeps its claim with the grab lock lifted and is rebroadcast; anything else is released and
    /// its owner forgotten.
    /// </summary>
    private static void OwnerPickedUp(Claim claim)
    {
        if (!claims.ContainsKey(claim.ViewId))
        {
            return;
        }

        claim.Owner.PickedUp = true;

        if (claim.UseLocked)
        {
            claim.GrabLocked = false;
            SendClaim(claim, -1);
        }
        else
        {
            RemoveClaim(claim.ViewId);
            Forget(claim.Owner);
        }

        Plugin.Log.LogInfo(claim.Name + " picked up their " + DisplayName(ItemNameOf(claim.InstanceName)) + ".");
    }

    /// <summary>
    /// Matches by Steam id as well as by reference, so every claim, owned instance and queued
    /// purchase of that player is released.
    /// </summary>
    private static void OwnerLeft(Owner owner)
    {
        foreach (var claim in new List<Claim>(claims.Values))
        {
            if (claim.Owner == owner || claim.SteamId == owner.SteamId)
            {
                RemoveClaim(claim.ViewId);
            }
        }

        foreach (var entry in new List<KeyValuePair<string, Owner>>(owners))
        {
            if (entry.Value.SteamId == owner.SteamId)
            {
                Forget(entry.Value);
            }
        }

        foreach (var queue in waiting.Values)
        {
            // The queue is rebuilt to filter it while keeping purchase order.
            var rest = new List<Owner>(queue);
            rest.RemoveAll(o => o.SteamId == owner.SteamId);
            queue.Clear();
            rest.ForEach(queue.Enqueue);
        }

        Plugin.Log.LogInfo(owner.Name + " left, so the items they bought are free for anyone now.");
    }

    /// <summary>
    /// Matches by reference. levelItems entries are set to null rather than removed, so the
    /// instance still counts in RepackForNextLevel.
    /// </summary>
    private static void Forget(Owner owner)
    {
        foreach (var entry in new List<KeyValuePair<string, Owner>>(owners))
        {
            if (entry.Value == owner)
            {
                owners.Remove(entry.Key);
            }
        }

        foreach (var entry in new List<KeyValuePair<string, Owner>>(levelItems))
        {
            if (entry.Value == owner)
            {
                levelItems[entry.Key] = null;
            }
        }
    }

    /// <summary>
    /// Players seen for the first time get scheduled resends. Due entries are walked backwards so
    /// RemoveAt is safe; an actor no longer in the room is forgotten, so a rejoin counts as new.
    /// </summary>
    private static void ResendToNewPlayers()
    {
        foreach (var player in PhotonNetwork.PlayerListOthers)
        {
            if (!seenActors.Add(player.ActorNumber))
            {
                continue;
            }

            foreach (var delay in ResendDelays)
            {
                resends.Add(new KeyValuePair<int, float>(player.ActorNumber, Time.unscaledTime + delay));
            }
        }

        for (var i = resends.Count - 1; i >= 0; i--)
        {
            if (Time.unscaledTime < resends[i].Value)
            {
                continue;
            }

            var actor = resends[i].Key;
            resends.RemoveAt(i);

            if (PhotonNetwork.CurrentRoom == null || PhotonNetwork.CurrentRoom.GetPlayer(actor, false) == null)
            {
                seenActors.Remove(actor);
                continue;
            }

            foreach (var claim in claims.Values)
            {
                SendClaim(claim, actor);
            }
        }
    }

    /// <summary>
    /// Host-side gate on grab requests. Anything unclaimed, or with a claim that no longer locks
    /// grabbing, is allowed; otherwise only a grabber with the claim's Steam id passes, and an
    /// unresolved grabber is refused.
    /// </summary>
    internal static bool AllowGrab(PhysGrabObject item, int grabberViewId)
    {
        if (claims.Count == 0 || !PhotonNetwork.IsMasterClient || item == null)
        {
            return true;
        }

        var photon = item.GetComponent<PhotonView>();

        if (photon == null || !claims.TryGetValue(photon.ViewID, out var claim) || !claim.GrabLocked)
        {
            return true;
        }

        var grabberView = PhotonView.Find(grabberViewId);
        var grabber = grabberView != null ? grabberView.GetComponent<PhysGrabber>() : null;
        var avatar = grabber != null ? grabber.playerAvatar : null;
        var isOwner = avatar != null && SemiFunc.PlayerGetSteamID(avatar) == claim.SteamId;

        if (!isOwner && Time.unscaledTime >= nextRefusalLog)
        {
            nextRefusalLog = Time.unscaledTime + 2f;
            Plugin.Log.LogDebug("Buyer owns it: stopped " + (avatar != null ? PlayerName(avatar) : "someone") + " picking up " + claim.Name + "'s " + DisplayName(ItemNameOf(claim.InstanceName)) + ".");
        }

        return isOwner;
    }

    /// <summary>
    /// Clients accept claim events only from the host, and the host ignores them. A claim message
    /// needs all six fields with the right types or it is dropped. Client claims carry no Owner.
    /// </summary>
    internal static void OnEvent(EventData photonEvent)
    {
        var code = photonEvent.Code;

        if ((code != ClaimEvent && code != UnclaimEvent) || PhotonNetwork.IsMasterClient || !Net.FromHost(photonEvent))
        {
            return;
        }

        var data = Net.Read(photonEvent);

        if (data == null || data.Length < 1 || !(data[0] is int viewId))
        {
            return;
        }

        if (code == UnclaimEvent)
        {
            if (claims.TryGetValue(viewId, out var removed))
            {
                claims.Remove(viewId);
                Plugin.Log.LogDebug($"Buyer owns it: host unlocked {removed.Name}'s {DisplayName(ItemNameOf(removed.InstanceName))} (view {viewId}).");
            }

            return;
        }

        if (data.Length < 6 || !(data[1] is string instanceName) || !(data[2] is string steamId) || !(data[3] is string name) || !(data[4] is bool grabLocked) || !(data[5] is bool useLocked))
        {
            return;
        }

        var claim = new Claim
        {
            ViewId = viewId,
            InstanceName = instanceName,
            SteamId = steamId,
            Name = name,
            GrabLocked = grabLocked,
            UseLocked = useLocked
        };

        // Resends repeat identical claims, so the log line is written only when something actually
        // changed.
        var changed = !claims.TryGetValue(viewId, out var previous) || previous.InstanceName != instanceName || previous.SteamId != steamId || previous.GrabLocked != grabLocked || previous.UseLocked != useLocked;
        claims[viewId] = claim;

        if (changed)
        {
            var state = grabLocked ? "locked until they pick it up" : useLocked ? "only they can use it" : "not locked";
            var found = Resolve(claim) != null ? "" : " (no matching item here yet)";
            Plugin.Log.LogDebug($"Buyer owns it: host says {instanceName} (view {viewId}) is {name}'s, {state}{found}.");
        }
    }

    /// <summary>
    /// Returns null when the view's instance name differs from the claim's, so a view id reused by
    /// another item is not locked. An empty instance name is accepted.
    /// </summary>
    private static PhysGrabObject Resolve(Claim claim)
    {
        var photon = PhotonView.Find(claim.ViewId);

        if (photon == null)
        {
            return null;
        }

        var attributes = photon.GetComponent<ItemAttributes>();

        if (attributes == null)
        {
            return null;
        }

        var instanceName = GameAccess.InstanceName(attributes);

        if (!string.IsNullOrEmpty(instanceName) && instanceName != claim.InstanceName)
        {
            return null;
        }

        return photon.GetComponent<PhysGrabObject>();
    }

    /// <summary>
    /// Every Tick, each grab-locked claim not held by the local player disables grabbing of its
    /// item for HostCheckInterval, so the lock lapses soon after the claim goes.
    /// </summary>
    private static void LockTick()
    {
        if (claims.Count == 0)
        {
            return;
        }

        var me = LocalSteamId();

        foreach (var claim in claims.Values)
        {
            if (!claim.GrabLocked || claim.SteamId == me)
            {
                continue;
            }

            var physics = Resolve(claim);

            if (physics != null)
            {
                physics.OverrideGrabDisable(HostCheckInterval);
            }
        }

        GrabHint(me);
    }

    /// <summary>
    /// On a grab press, only the nearest hit that is not a player is examined; the hint appears
    /// only if that object is locked away from the local player.
    /// </summary>
    private static void GrabHint(string me)
    {
        if (Time.unscaledTime < nextGrabHint || !SemiFunc.InputDown(InputKey.Grab) || !SemiFunc.NoTextInputsActive())
        {
            return;
        }

        var camera = Camera.main;

        if (camera == null)
        {
            return;
        }

        var hits = Physics.RaycastAll(camera.transform.position, camera.transform.forward, GrabHintRange, GameAccess.GrabLayers(PhysGrabber.instance), QueryTriggerInteraction.Ignore);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

        foreach (var hit in hits)
        {
            if (hit.collider.GetComponentInParent<PlayerController>() != null || hit.collider.GetComponentInParent<PlayerAvatar>() != null)
            {
                continue;
            }

            var physics = hit.collider.GetComponentInParent<PhysGrabObject>();
            var photon = physics != null ? physics.GetComponent<PhotonView>() : null;

            if (photon != null && claims.TryGetValue(photon.ViewID, out var claim) && claim.GrabLocked && claim.SteamId != me && Resolve(claim) == physics)
            {
                nextGrabHint = Time.unscaledTime + 2f;
                Respawn.ShowMessage("That's " + claim.Name + "'s. Only they can pick it up until they've grabbed it once.");
                Plugin.Log.LogInfo("You tried to pick up " + claim.Name + "'s " + DisplayName(ItemNameOf(claim.InstanceName)) + "; it's locked to them.");
            }

            return;
        }
    }

    /// <summary>
    /// Only switching on is checked, so turning an upgrade off is always allowed. Claims whose item
    /// cannot be resolved never block. The message is shown only when localPress is set; remote
    /// presses are refused silently.
    /// </summary>
    internal static bool AllowToggle(ItemToggle toggle, bool turningOn, int playerViewId, bool localPress)
    {
        if (!turningOn || claims.Count == 0 || toggle == null)
        {
            return true;
        }

        var photon = toggle.GetComponent<PhotonView>();

        if (photon == null || !claims.TryGetValue(photon.ViewID, out var claim) || !claim.UseLocked || Resolve(claim) == null)
        {
            return true;
        }

        var avatar = SemiFunc.PlayerAvatarGetFromPhotonID(playerViewId);

        if (avatar != null && SemiFunc.PlayerGetSteamID(avatar) == claim.SteamId)
        {
            return true;
        }

        if (localPress)
        {
            Respawn.ShowMessage("This upgrade is " + claim.Name + "'s. Only they can use it.");
            Plugin.Log.LogInfo("You tried to use " + claim.Name + "'s " + DisplayName(ItemNameOf(claim.InstanceName)) + "; only they can.");
        }

        return false;
    }

    /// <summary>
    /// Returns -1 when there is no local avatar or view.
    /// </summary>
    internal static int LocalAvatarViewId()
    {
        var avatar = LocalAvatar();

        if (avatar == null || avatar.photonView == null)
        {
            return -1;
        }

        return avatar.photonView.ViewID;
    }

    internal static PlayerAvatar LocalAvatar()
    {
        if (PlayerController.instance == null)
        {
            return null;
        }

        return PlayerController.instance.playerAvatarScript;
    }

    private static string LocalSteamId()
    {
        var avatar = LocalAvatar();

        if (avatar == null)
        {
            return null;
        }

        return SemiFunc.PlayerGetSteamID(avatar);
    }

    /// <summary>
    /// Draws only during Repaint events, since IMGUI calls this several times per frame.
    /// </summary>
    internal static void DrawTags()
    {
        if (Event.current.type != EventType.Repaint || !Plugin.ShowOwnerTags.Value || claims.Count == 0)
        {
            return;
        }

        var camera = Camera.main;

        if (camera == null)
        {
            return;
        }

        // Scales with screen height: 1080 / 45 gives 24, while 480 / 45 gives 10, which is clamped
        // up to 12.
        var fontSize = Mathf.Clamp(Screen.height / 45, 12, 30);

        if (tagStyle == null || tagFontSize != fontSize)
        {
            tagFontSize = fontSize;
            tagStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = fontSize,
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold
            };
            tagShadowStyle = new GUIStyle(tagStyle);
        }

        var me = LocalSteamId();
        var oldColor = GUI.color;

        foreach (var claim in claims.Values)
        {
            var physics = Resolve(claim);

            if (physics == null)
            {
                continue;
            }

            var position = physics.centerPoint + Vector3.up * 0.4f;
            var distance = Vector3.Distance(camera.transform.position, position);

            if (distance > TagRange)
            {
                continue;
            }

            var viewport = camera.WorldToViewportPoint(position);

            // Skips points behind the camera (z <= 0) or outside the viewport.
            if (viewport.z <= 0f || viewport.x < 0f || viewport.x > 1f || viewport.y < 0f || viewport.y > 1f)
            {
                continue;
            }

            var mine = claim.SteamId == me;
            string text;

            if (mine)
            {
                text = claim.GrabLocked ? "Yours" : "Your upgrade";
            }
            else
            {
                text = claim.GrabLocked ? claim.Name + "'s" : claim.Name + "'s upgrade";
            }

            var alpha = Mathf.Clamp01((TagRange - distance) / 3f);
            // GUI coordinates start at the top, so the viewport y is flipped; the label is a
            // 400-pixel box centred on the point.
            var screen = new Vector2(viewport.x * Screen.width, (1f - viewport.y) * Screen.height);
            var rect = new Rect(screen.x - 200f, screen.y - fontSize, 400f, fontSize * 2f);

            tagShadowStyle.normal.textColor = new Color(0f, 0f, 0f, 0.85f * alpha);
            // The shadow is the same text offset 2 pixels down and right and drawn first, so the
            // coloured text sits on top.
            GUI.Label(new Rect(rect.x + 2f, rect.y + 2f, rect.width, rect.height), text, tagShadowStyle);

            tagStyle.normal.textColor = mine ? new Color(0.55f, 1f, 0.6f, alpha) : new Color(1f, 0.75f, 0.35f, alpha);
            GUI.Label(rect, text, tagStyle);
        }

        GUI.color = oldColor;
    }

    /// <summary>
    /// "A/3" gives "A"; a name without a slash is returned whole.
    /// </summary>
    private static string ItemNameOf(string instanceName)
    {
        var slash = instanceName.IndexOf('/');

        if (slash < 0)
        {
            return instanceName;
        }

        return instanceName.Substring(0, slash);
    }

    /// <summary>
    /// Falls back to the item key when no display name is known.
    /// </summary>
    private static string DisplayName(string itemName)
    {
        if (StatsManager.instance != null && StatsManager.instance.itemDictionary.TryGetValue(itemName, out var item) && item != null && !string.IsNullOrEmpty(item.itemName))
        {
            return item.itemName;
        }

        return itemName;
    }

    /// <summary>
    /// Returns "Someone" when the avatar has no networked owner.
    /// </summary>
    internal static string PlayerName(PlayerAvatar avatar)
    {
        if (avatar == null || avatar.photonView == null || avatar.photonView.Owner == null)
        {
            return "Someone";
        }

        return avatar.photonView.Owner.NickName;
    }

    /// <summary>
    /// One Owner object is shared by reference between waiting, owners, levelItems and claims, so
    /// setting PickedUp on it affects every place it appears.
    /// </summary>
    private sealed class Owner
    {
        public string SteamId;
        public string Name;
        public bool PickedUp;
        public int BoughtInLevel;
    }

    /// <summary>
    /// Owner and OwnerMissingSince are used only on the host; claims built from events leave Owner
    /// null.
    /// </summary>
    private sealed class Claim
    {
        public int ViewId;
        public string InstanceName;
        public string SteamId;
        public string Name;
        public bool GrabLocked;
        public bool UseLocked;
        public Owner Owner;
        public float OwnerMissingSince = -1f;
    }
}
