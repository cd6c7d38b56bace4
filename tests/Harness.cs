using System;
using System.Collections.Generic;
using System.IO;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

// Harmony patches once per process, so the plug-in is loaded once for the whole run, and the tests,
// which share its static state, run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ImprovedShop.Tests;

/// <summary>
/// Loads the plug-in as the example does, from a settings file that asks for T and a 1 s respawn, and
/// keeps what it logs.
/// </summary>
internal static class Harness
{
    private static readonly StringWriter log = new StringWriter();
    internal static readonly string StartupLog;

    static Harness()
    {
        var folder = Directory.CreateTempSubdirectory("improvedshop-tests").FullName;
        Directory.SetCurrentDirectory(folder);
        Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
        File.WriteAllText(Path.Combine("BepInEx", "config", "ImprovedShop.cfg"), "[Respawn]\nKey = T\nSeconds = 1\n");
        Console.SetOut(log);
        Host.LoadPlugin();
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(GameAccess).TypeHandle);
        StartupLog = TakeLog();
    }

    /// <summary>
    /// What was logged since the last call.
    /// </summary>
    internal static string TakeLog()
    {
        var text = log.ToString();
        log.GetStringBuilder().Clear();
        return text;
    }

    /// <summary>
    /// A new game in that level, with Alice as the local player, and the host unless asHost is false.
    /// </summary>
    internal static PlayerAvatar Start(RunManager.Level level, bool asHost = true)
    {
        var me = Host.StartGame(asHost);
        RunManager.instance.ChangeLevel(level);
        PhotonNetwork.Sent.Clear();
        TakeLog();
        return me;
    }

    internal static PlayerAvatar Bob => SemiFunc.PlayerAvatarGetFromSteamID("steam-bob");

    /// <summary>
    /// Runs frames of 0.1 s for that long, and returns all that was drawn.
    /// </summary>
    internal static List<string> Run(float seconds, params KeyCode[] pressed)
    {
        var drawn = Engine.RunFrame(0.1f, pressed);

        for (var time = 0.1f; time < seconds - 0.05f; time += 0.1f)
        {
            drawn.AddRange(Engine.RunFrame());
        }

        return drawn;
    }

    /// <summary>
    /// Places an item of that kind on a view, that far (3 m unless said) in front of a camera at the origin.
    /// </summary>
    internal static PhysGrabObject Spawn(string itemName, int viewId, SemiFunc.itemType type = SemiFunc.itemType.tool, float distance = 3f)
    {
        var item = new GameObject(itemName);
        item.transform.position = new Vector3(0f, 0f, distance);
        item.AddComponent<PhotonView>().ViewID = viewId;
        item.AddComponent<Collider>();
        var attributes = item.AddComponent<ItemAttributes>();

        if (!StatsManager.instance.itemDictionary.TryGetValue("Item " + itemName, out attributes.item))
        {
            attributes.item = new Item { name = "Item " + itemName, itemName = itemName, itemType = type };
            StatsManager.instance.itemDictionary[attributes.item.name] = attributes.item;
        }

        if (type == SemiFunc.itemType.item_upgrade)
        {
            item.AddComponent<ItemUpgrade>();
            item.AddComponent<ItemToggle>();
        }

        item.AddComponent<ItemEquippable>();

        if (Camera.main == null)
        {
            new GameObject("Camera").AddComponent<Camera>();
        }

        return item.AddComponent<PhysGrabObject>();
    }

    /// <summary>
    /// In the shop, each buyer grabs an item of that kind and puts it in the checkout, and all are bought.
    /// </summary>
    internal static void Buy(string itemName, SemiFunc.itemType type, params PlayerAvatar[] buyers)
    {
        RunManager.instance.ChangeLevel(RunManager.Level.Shop);

        for (var i = 0; i < buyers.Length; i++)
        {
            var item = Spawn(itemName, 401 + i, type);
            item.GrabStartedRPC(buyers[i].photonView.ViewID);
            ShopManager.instance.AddToShoppingList(item.GetComponent<ItemAttributes>());
        }

        new GameObject("Extraction").AddComponent<ExtractionPoint>().DestroyAllPhysObjectsInShoppingList();
    }

    /// <summary>
    /// The game places that many items of a kind in this level, on views from firstView, named
    /// itemName/1 and up.
    /// </summary>
    internal static List<PhysGrabObject> Place(string itemName, SemiFunc.itemType type, int count, int firstView)
    {
        var placed = new List<PhysGrabObject>();

        for (var i = 0; i < count; i++)
        {
            placed.Add(Spawn(itemName, firstView + i, type));
            PunManager.instance.SetItemNameLOGIC("Item " + itemName + "/" + (i + 1), firstView + i);
        }

        return placed;
    }

    /// <summary>
    /// Buys one item a buyer in the shop, then goes to the truck, where the game places them on views 501
    /// and up.
    /// </summary>
    internal static List<PhysGrabObject> BuyAndPlace(string itemName, SemiFunc.itemType type, params PlayerAvatar[] buyers)
    {
        Buy(itemName, type, buyers);
        RunManager.instance.ChangeLevel(RunManager.Level.Truck);
        return Place(itemName, type, buyers.Length, 501);
    }

    /// <summary>
    /// Hands the local player an event of ours from that actor.
    /// </summary>
    internal static void Receive(int sender, byte code, params object[] data)
    {
        var body = new object[data.Length + 1];
        body[0] = Net.Tag;
        data.CopyTo(body, 1);
        PhotonNetwork.Receive(new EventData { Code = code, CustomData = body, Sender = sender });
    }
}
