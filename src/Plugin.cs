/*
 * Loads the mod under BepInEx: it binds the settings, applies the two ownership patch classes and
 * creates a persistent hidden object whose controller drives Respawn and Ownership. The controller
 * forwards every Photon event and scene load to them, calls their per-frame Tick, and has them
 * draw screen text in OnGUI. Each of these steps is wrapped so that an exception is logged and not
 * thrown back into Unity. The static log and config entries are shared with the rest of the mod,
 * so Awake must fill them before anything reads them.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ImprovedShop
{
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "ImprovedShop";
        public const string Name = "ImprovedShop";
        public const string Version = "1.0.0";

        /// <summary>
        /// Set first in Awake, because PatchClass and every Safe wrapper log through it.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// These entries are static so the patches and the controller read live values, and they
        /// stay null until BindConfig runs.
        /// </summary>
        internal static ConfigEntry<bool> RespawnEnabled;
        internal static ConfigEntry<KeyCode> RespawnKey;
        internal static ConfigEntry<float> RespawnSeconds;
        internal static ConfigEntry<bool> RespawnInShop;
        internal static ConfigEntry<bool> RespawnInTruck;
        internal static ConfigEntry<int> RespawnHealthPercent;
        internal static ConfigEntry<float> RespawnProtectionSeconds;

        internal static ConfigEntry<bool> OwnershipEnabled;
        internal static ConfigEntry<bool> LockUpgrades;
        internal static ConfigEntry<bool> ShowOwnerTags;

        private void Awake()
        {
            Log = Logger;

            // Bound before patching and before the load message, which reads RespawnEnabled,
            // RespawnKey, RespawnSeconds and OwnershipEnabled.
            BindConfig();

            // The Harmony id is the plugin Guid, and each patch class is applied on its own
            // through PatchClass.
            var harmony = new Harmony(Guid);
            PatchClass(harmony, typeof(OwnershipPurchasePatches));
            PatchClass(harmony, typeof(OwnershipLockPatches));

            // DontDestroyOnLoad keeps the controller alive across scene changes, and
            // HideAndDontSave hides it from the hierarchy and keeps it out of saved scenes.
            var controllerObject = new GameObject(Name);
            Object.DontDestroyOnLoad(controllerObject);
            controllerObject.hideFlags = HideFlags.HideAndDontSave;
            controllerObject.AddComponent<ImprovedShopController>();

            // With the defaults this logs "ImprovedShop 1.0.0 loaded. Respawn on (R, 5s), buyer
            // owns items on."; the "0.#" format drops a zero decimal, so 5.0 prints as 5s and 2.5
            // as 2.5s.
            Log.LogInfo(Name + " " + Version + " loaded. "
                + "Respawn " + (RespawnEnabled.Value
                    ? "on (" + RespawnKey.Value + ", " + RespawnSeconds.Value.ToString("0.#") + "s)"
                    : "off") + ", "
                + "buyer owns items " + (OwnershipEnabled.Value ? "on" : "off") + ".");
        }

        // One patch class failing (its target method changed in a game update, say) shouldn't take down the rest
        private static void PatchClass(Harmony harmony, System.Type patchClass)
        {
            try
            {
                // Reads this class's HarmonyPatch attributes and patches each target method they
                // name.
                harmony.CreateClassProcessor(patchClass).Patch();
            }
            catch (System.Exception error)
            {
                Log.LogError("Couldn't apply " + patchClass.Name + " (a game update may have changed the code it patches): " + error);
            }
        }

        private void BindConfig()
        {
            // Config.Bind creates the entry with its default when the config file lacks it, and
            // otherwise loads the saved value.
            RespawnEnabled = Config.Bind(
                "Respawn",
                "Enabled",
                true,
                "Let dead players respawn in the shop and the truck. The host's setting decides.");

            RespawnKey = Config.Bind(
                "Respawn",
                "Key",
                KeyCode.R,
                "Key to press while dead to respawn. Your own setting.");

            // AcceptableValueRange makes BepInEx keep the value between 2 and 15 seconds; the
            // health and protection entries use the same mechanism with 1 to 100 and 0 to 10.
            RespawnSeconds = Config.Bind(
                "Respawn",
                "Seconds",
                5.0f,
                new ConfigDescription(
                    "How long the respawn takes: the head floats up, then the body comes back. The host's setting decides.",
                    new AcceptableValueRange<float>(2.0f, 15.0f)));

            RespawnInShop = Config.Bind(
                "Respawn",
                "In Shop",
                true,
                "Allow respawning in the shop. The host's setting decides.");

            RespawnInTruck = Config.Bind(
                "Respawn",
                "In Truck",
                true,
                "Allow respawning in the truck between levels. The host's setting decides.");

            RespawnHealthPercent = Config.Bind(
                "Respawn",
                "Health Percent",
                100,
                new ConfigDescription(
                    "Health after respawning, as a percent of max health. The host's setting decides.",
                    new AcceptableValueRange<int>(1, 100)));

            RespawnProtectionSeconds = Config.Bind(
                "Respawn",
                "Protection Seconds",
                3.0f,
                new ConfigDescription(
                    "Seconds a respawned player can't be hurt, so nobody can kill them again right away. The host's setting decides.",
                    new AcceptableValueRange<float>(0.0f, 10.0f)));

            OwnershipEnabled = Config.Bind(
                "Buyer Owns It",
                "Enabled",
                true,
                "Items bought in the shop belong to whoever put them in the checkout. In the truck, only that player can pick them up until they've grabbed them once, and only they can use an upgrade. The host's setting decides.");

            LockUpgrades = Config.Bind(
                "Buyer Owns It",
                "Upgrades Stay With Buyer",
                true,
                "Only the buyer can use an upgrade they bought, even after they've picked it up. Turn off to let players hand upgrades to each other. The host's setting decides.");

            ShowOwnerTags = Config.Bind(
                "Buyer Owns It",
                "Show Name Tags",
                true,
                "Show the owner's name above items that are still waiting for them. Your own setting.");
        }
    }

    internal sealed class ImprovedShopController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so if more than one controller is ever created, the last one wins.
        /// </summary>
        internal static ImprovedShopController Instance;

        private void Awake()
        {
            Instance = this;
            // The same handlers are removed in OnDestroy, so a destroyed controller stops
            // receiving events and scene loads.
            Photon.Pun.PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnDestroy()
        {
            Photon.Pun.PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        private static void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            Ownership.OnSceneLoaded();
        }

        private void OnEvent(ExitGames.Client.Photon.EventData photonEvent)
        {
            try
            {
                // Both handlers share one try, so if Respawn throws, Ownership doesn't get that
                // event; the error is logged and the next event is handled normally.
                Respawn.OnEvent(photonEvent);
                Ownership.OnEvent(photonEvent);
            }
            catch (System.Exception error)
            {
                Plugin.Log.LogError("Network message error: " + error);
            }
        }

        private void Update()
        {
            try
            {
                // An exception from Respawn.Tick skips Ownership.Tick for that frame only.
                Respawn.Tick();
                Ownership.Tick();
            }
            catch (System.Exception error)
            {
                Plugin.Log.LogError("Update error: " + error);
            }
        }

        private void OnGUI()
        {
            try
            {
                // Unity can call OnGUI several times a frame, and both draw calls run on every
                // pass.
                Respawn.DrawPrompt();
                Ownership.DrawTags();
            }
            catch (System.Exception error)
            {
                Plugin.Log.LogError("Screen text error: " + error);
            }
        }
    }
}
