/*
 * Checks plug-in start-up through Harness.StartupLog: the load message with no failure lines, both
 * Harmony patches owned by ImprovedShop, a controller that survives a level change, and settings
 * read from ImprovedShop.cfg and written back.
 */
using System.IO;
using HarmonyLib;
using Xunit;

namespace ImprovedShop.Tests;

public class PluginTests
{
    [Fact]
    public void LoadsWithBothPatchClassesAndAControllerKeptAcrossScenes()
    {
        Assert.Contains("ImprovedShop 1.0.0 loaded.", Harness.StartupLog);
        Assert.DoesNotContain("Couldn't", Harness.StartupLog);
        Assert.True(GameAccess.RespawnSupported);
        Assert.Contains("ImprovedShop", Harmony.GetPatchInfo(AccessTools.Method(typeof(StatsManager), "ItemPurchase")).Owners);
        Assert.Contains("ImprovedShop", Harmony.GetPatchInfo(AccessTools.Method(typeof(PhysGrabObject), "GrabStartedRPC")).Owners);

        Harness.Start(RunManager.Level.Shop);
        RunManager.instance.ChangeLevel(RunManager.Level.Truck);

        // Scene loads strip the components of objects that aren't kept, so GetComponent would give
        // null had the controller not been kept.
        Assert.Same(ImprovedShopController.Instance, ImprovedShopController.Instance.GetComponent<ImprovedShopController>());
    }

    [Fact]
    public void SettingsAreReadFromTheFileClampedAndWrittenBack()
    {
        Assert.Contains("Respawn on (T, 2s), buyer owns items on.", Harness.StartupLog);
        Assert.Equal(2f, Plugin.RespawnSeconds.Value);

        var file = File.ReadAllText(Path.Combine("BepInEx", "config", "ImprovedShop.cfg"));
        Assert.Contains("Seconds = 2", file);
        Assert.Contains("Show Name Tags = True", file);
    }
}
