using HarmonyLib;
using UnityEngine;

namespace ImprovedShop;

/// Typed handles to the few game internals this plugin needs beyond Harmony patches: private fields that
/// aren't available any other way. Each lookup happens once at type load, and every accessor is null-safe,
/// so a missing field degrades to "that bit is off" instead of breaking a patch.
/// If a lookup fails, an error naming the type and field is logged and that handle stays null.
internal static class GameAccess {
    /// <summary>
    /// Static initializers run in textual order the first time the class is touched; each handle is
    /// read only through the accessors below, which check it for null first.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> avatarDisabled =
        Ref<PlayerAvatar, bool>("isDisabled");
    private static readonly AccessTools.FieldRef<PlayerAvatar, PlayerDeathHead> avatarDeathHead =
        Ref<PlayerAvatar, PlayerDeathHead>("playerDeathHead");
    private static readonly AccessTools.FieldRef<PlayerDeathHead, PhysGrabObject> headPhysics =
        Ref<PlayerDeathHead, PhysGrabObject>("physGrabObject");
    private static readonly AccessTools.FieldRef<PlayerDeathHead, bool> headTriggered =
        Ref<PlayerDeathHead, bool>("triggered");
    private static readonly AccessTools.FieldRef<PlayerHealth, int> maxHealth =
        Ref<PlayerHealth, int>("maxHealth");
    private static readonly AccessTools.FieldRef<RunManager, bool> restarting =
        Ref<RunManager, bool>("restarting");
    private static readonly AccessTools.FieldRef<PhysGrabObject, PlayerAvatar> lastPlayerGrabbing =
        Ref<PhysGrabObject, PlayerAvatar>("lastPlayerGrabbing");
    private static readonly AccessTools.FieldRef<ShopManager, System.Collections.Generic.List<ItemAttributes>> shoppingList =
        Ref<ShopManager, System.Collections.Generic.List<ItemAttributes>>("shoppingList");
    private static readonly AccessTools.FieldRef<ItemAttributes, string> instanceName =
        Ref<ItemAttributes, string>("instanceName");
    private static readonly AccessTools.FieldRef<ItemUpgrade, bool> upgradeDone =
        Ref<ItemUpgrade, bool>("upgradeDone");
    private static readonly AccessTools.FieldRef<ItemEquippable, bool> isEquipped =
        Ref<ItemEquippable, bool>("isEquipped");
    /// The layer mask a grabber hits things with.
    private static readonly AccessTools.FieldRef<PhysGrabber, LayerMask> grabMask =
        Ref<PhysGrabber, LayerMask>("mask");

    /// The grabber's layer mask value: -1 when the grabber's mask isn't reachable.
    internal static int GrabLayers(PhysGrabber grabber) =>
        grabber != null && grabMask != null ? grabMask(grabber).value : -1;

    /// True when the private fields that respawning acts on were all found.
    internal static bool RespawnSupported =>
        avatarDisabled != null && avatarDeathHead != null && headPhysics != null && headTriggered != null;

    // isDisabled is the flag the game's "is this player dead?" checks test.
    internal static bool IsDisabled(PlayerAvatar avatar) =>
        avatar != null && avatarDisabled != null && avatarDisabled(avatar);
    /// <summary>
    /// Null in, null out, so DeathHead and HeadPhysics can be chained without checks in between.
    /// </summary>
    internal static PlayerDeathHead DeathHead(PlayerAvatar avatar) =>
        avatar != null && avatarDeathHead != null ? avatarDeathHead(avatar) : null;
    internal static PhysGrabObject HeadPhysics(PlayerDeathHead head) =>
        head != null && headPhysics != null ? headPhysics(head) : null;
    internal static bool HeadTriggered(PlayerDeathHead head) =>
        head != null && headTriggered != null && headTriggered(head);
    /// <summary>
    /// Falls back to 100 when health is null or the field is missing, so callers still get a
    /// nonzero maximum.
    /// </summary>
    internal static int MaxHealth(PlayerHealth health) =>
        health != null && maxHealth != null ? maxHealth(health) : 100;
    /// <summary>
    /// Unreachable reads as false, so a missing field makes every run look like it isn't
    /// restarting.
    /// </summary>
    internal static bool IsRestarting(RunManager manager) =>
        manager != null && restarting != null && restarting(manager);
    /// The player avatar behind the last grab on this object, null when unreachable.
    internal static PlayerAvatar LastHolder(PhysGrabObject item) =>
        item != null && lastPlayerGrabbing != null ? lastPlayerGrabbing(item) : null;
    /// The shopping list the ShopManager is assembling, null when unreachable.
    internal static System.Collections.Generic.List<ItemAttributes> ShoppingList(ShopManager shop) =>
        shop != null && shoppingList != null ? shoppingList(shop) : null;
    /// <summary>
    /// Null both when unreachable and when the field holds null; callers can't tell these apart.
    /// </summary>
    internal static string InstanceName(ItemAttributes item) =>
        item != null && instanceName != null ? instanceName(item) : null;
    internal static bool UpgradeDone(ItemUpgrade upgrade) =>
        upgrade != null && upgradeDone != null && upgradeDone(upgrade);
    internal static bool IsEquipped(ItemEquippable item) =>
        item != null && isEquipped != null && isEquipped(item);

    /// <summary>
    /// Any exception from the lookup becomes a null handle, so one missing field can't make the
    /// static initializer throw and leave every other handle unusable.
    /// </summary>
    private static AccessTools.FieldRef<T, F> Ref<T, F>(string name) where T : class
    {
        try
        {
            return AccessTools.FieldRefAccess<T, F>(name);
        }
        catch (System.Exception e)
        {
            // Logged once per missing field, since each Ref call runs only during type
            // initialization.
            Plugin.Log.LogError($"Couldn't find {typeof(T).Name}.{name} (game update?). " +
                                $"The feature that needs it is turned off. {e.Message}");
            return null;
        }
    }
}
