/*
 * Hooks the game's checkout, purchase, grab, item naming, item removal, upgrade, run reset and
 * toggle methods, and passes each event to Ownership, which keeps the buyer-owns-it state.
 * Checkout is bracketed: a prefix calls CheckoutStarting before one of the two destroy methods,
 * and a postfix calls CheckoutDone after it, so Ownership sees the start and end of each checkout.
 * Bookkeeping calls go through Safe, so an exception is logged rather than thrown into the game's
 * method. The grab and toggle prefixes return Ownership's answer, which decides whether the game's
 * method runs at all.
 */
using HarmonyLib;

namespace ImprovedShop
{
    // Follows the shop's checkout, what gets bought, and who grabs it
    [HarmonyPatch]
    internal static class OwnershipPurchasePatches
    {
        [HarmonyPatch(typeof(ExtractionPoint), "DestroyTheFirstPhysObjectsInShopList")]
        [HarmonyPrefix]
        private static void CheckoutOneStarting()
        {
            // true marks the one-item checkout; the whole-list checkout below passes false.
            Safe(() => Ownership.CheckoutStarting(true));
        }

        [HarmonyPatch(typeof(ExtractionPoint), "DestroyTheFirstPhysObjectsInShopList")]
        [HarmonyPostfix]
        private static void CheckoutOneDone()
        {
            // Runs after the destroy method returns and closes the bracket that the prefix opened.
            Ownership.CheckoutDone();
        }

        [HarmonyPatch(typeof(ExtractionPoint), "DestroyAllPhysObjectsInShoppingList")]
        [HarmonyPrefix]
        private static void CheckoutAllStarting()
        {
            Safe(() => Ownership.CheckoutStarting(false));
        }

        [HarmonyPatch(typeof(ExtractionPoint), "DestroyAllPhysObjectsInShoppingList")]
        [HarmonyPostfix]
        private static void CheckoutAllDone()
        {
            Ownership.CheckoutDone();
        }

        [HarmonyPatch(typeof(StatsManager), "ItemPurchase")]
        [HarmonyPrefix]
        private static void Bought(string itemName)
        {
            // Runs before the game's own purchase handling, with the item name the game passes in.
            Safe(() => Ownership.ItemBought(itemName));
        }

        [HarmonyPatch(typeof(PhysGrabObject), "GrabPlayerAddRPC")]
        [HarmonyPostfix]
        private static void Grabbed(PhysGrabObject __instance, int photonViewID)
        {
            // This is a postfix, so Ownership sees the grab only after the game's handler has run;
            // photonViewID is the id the RPC received.
            Safe(() => Ownership.ItemGrabbed(__instance, photonViewID));
        }

        /// <summary>
        /// Runs the action and logs any exception instead of letting it propagate, so a failure in
        /// ownership bookkeeping doesn't abort the patched game method; the lock patches reuse it.
        /// </summary>
        internal static void Safe(System.Action action)
        {
            try
            {
                action();
            }
            catch (System.Exception error)
            {
                Plugin.Log.LogError("Buyer owns it: " + error);
            }
        }
    }

    // Final say on who may pick up a waiting item or use a waiting upgrade.
    // Returning false stops the response for that player.
    [HarmonyPatch]
    internal static class OwnershipLockPatches
    {
        [HarmonyPatch(typeof(PunManager), "SetItemNameLOGIC")]
        [HarmonyPostfix]
        private static void ItemNamed(string _name, int photonViewID)
        {
            OwnershipPurchasePatches.Safe(() => Ownership.ItemNamed(_name, photonViewID));
        }

        [HarmonyPatch(typeof(StatsManager), "ItemRemove")]
        [HarmonyPostfix]
        private static void ItemRemoved(string instanceName)
        {
            OwnershipPurchasePatches.Safe(() => Ownership.ItemRemoved(instanceName));
        }

        [HarmonyPatch(typeof(ItemUpgrade), "PlayerUpgrade")]
        [HarmonyPrefix]
        private static void UpgradeStarting(ItemUpgrade __instance, out bool __state)
        {
            // Harmony hands __state from this prefix to the postfix of the same call, where it
            // records whether the upgrade already counted as used before the game's method ran.
            __state = GameAccess.UpgradeDone(__instance);
        }

        // Only reports an upgrade that became used during this call
        [HarmonyPatch(typeof(ItemUpgrade), "PlayerUpgrade")]
        [HarmonyPostfix]
        private static void UpgradeDone(ItemUpgrade __instance, bool __state)
        {
            // False before and true after reports once; an upgrade already used before the call
            // (true, true) or still unused after it (false, false) reports nothing.
            if (!__state && GameAccess.UpgradeDone(__instance))
            {
                OwnershipPurchasePatches.Safe(() => Ownership.UpgradeUsed(__instance));
            }
        }

        [HarmonyPatch(typeof(RunManager), "ResetProgress")]
        [HarmonyPostfix]
        private static void RunReset()
        {
            // Called after the game resets run progress.
            OwnershipPurchasePatches.Safe(Ownership.ResetRun);
        }

        [HarmonyPatch(typeof(PhysGrabObject), "GrabStartedRPC")]
        [HarmonyPrefix]
        private static bool GrabStarting(PhysGrabObject __instance, int playerPhotonID)
        {
            // Returning false makes Harmony skip GrabStartedRPC, so the grab doesn't start for
            // that player.
            try
            {
                return Ownership.AllowGrab(__instance, playerPhotonID);
            }
            catch (System.Exception error)
            {
                Plugin.Log.LogError("Buyer owns it (grab): " + error);
                // On error the grab goes ahead as if there were no lock, so a fault in the check
                // doesn't block pickups.
                return true;
            }
        }

        [HarmonyPatch(typeof(ItemToggle), "ToggleItem")]
        [HarmonyPrefix]
        private static bool TogglePressed(ItemToggle __instance, bool toggle, int player)
        {
            try
            {
                // -1 means no player and never counts as the local player's own press; any other
                // id counts only when it matches this client's avatar view id.
                bool arrivesByOwnHand = player != -1 && player == Ownership.LocalAvatarViewId();
                return Ownership.AllowToggle(__instance, toggle, player, arrivesByOwnHand);
            }
            catch (System.Exception error)
            {
                Plugin.Log.LogError("Buyer owns it (use): " + error);
                return true;
            }
        }

        [HarmonyPatch(typeof(ItemToggle), "ToggleItemLogic")]
        [HarmonyPrefix]
        private static bool ToggleApplying(ItemToggle __instance, bool toggle, int player)
        {
            try
            {
                // This path always passes false for arrivesByOwnHand, so only ToggleItem can mark
                // a press as the local player's own.
                return Ownership.AllowToggle(__instance, toggle, player, false);
            }
            catch (System.Exception error)
            {
                Plugin.Log.LogError("Buyer owns it (use): " + error);
                return true;
            }
        }

    }
}
