// The start: plays the host's part and no more. It loads ImprovedShop.dll as BepInEx does, starts the
// game's managers, joins a stand-in room as its host with one other player, loads the truck and runs
// frames, printing the plug-in's log and what it draws. The host dies there and presses R to respawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public static class Host
{
    private static readonly List<GameObject> game = new List<GameObject>();

    public static void Main()
    {
        LoadPlugin();
        var me = StartGame(true);
        RunManager.instance.ChangeLevel(RunManager.Level.Truck);
        me.playerHealth.Hurt(100);
        Console.WriteLine("Settings: " + Path.GetFullPath(Path.Combine("BepInEx", "config", "ImprovedShop.cfg")));
        Console.WriteLine("Alice, the host, died in the truck. Health: " + me.playerHealth.health + ". She presses R.");
        var shown = "";

        for (var frame = 0; frame < 80; frame++)
        {
            var drawn = string.Join(" | ", Engine.RunFrame(0.1f, frame == 10 ? new[] { KeyCode.R } : Array.Empty<KeyCode>()));

            if (drawn != shown)
            {
                Console.WriteLine($"{Time.time:0.0}s on screen: {drawn}");
                shown = drawn;
            }
        }

        Console.WriteLine("Alice's health: " + me.playerHealth.health);
    }

    /// <summary>
    /// As BepInEx does: finds the [BepInPlugin] class in ImprovedShop.dll and adds it to a GameObject,
    /// which runs its Awake.
    /// </summary>
    public static void LoadPlugin()
    {
        var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ImprovedShop.dll"));
        var plugin = assembly.GetTypes().First(type => type.GetCustomAttribute<BepInPlugin>() != null);
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        manager.AddComponent(plugin);
    }

    /// <summary>
    /// Leaves any room and ends the last game, then starts the game's managers in multiplayer and joins a
    /// room with the local player Alice (actor 1, view 1001) and Bob (actor 2, view 2001); Alice is the
    /// host when asHost, else Bob is. Returns Alice.
    /// </summary>
    public static PlayerAvatar StartGame(bool asHost)
    {
        PhotonNetwork.LeaveRoom();
        game.ForEach(UnityEngine.Object.Destroy);
        game.Clear();
        Engine.RunFrame();

        var managers = new GameObject("Game");
        UnityEngine.Object.DontDestroyOnLoad(managers);
        managers.AddComponent<GameManager>().gameMode = 1;
        managers.AddComponent<GameDirector>();
        managers.AddComponent<RunManager>();
        managers.AddComponent<StatsManager>();
        managers.AddComponent<ShopManager>();
        managers.AddComponent<PunManager>();

        var alice = new Player(1, "Alice");
        var bob = new Player(2, "Bob");
        PhotonNetwork.JoinRoom(alice, asHost ? 1 : 2, bob);
        var me = PlayerAvatar.Spawn(alice, 1001, "steam-alice", true);
        game.AddRange(new[] { managers, me.gameObject, PlayerAvatar.Spawn(bob, 2001, "steam-bob", false).gameObject });
        return me;
    }
}
