/*
 * Tests what loading the plugin does. Harmony must report exactly the eight listed methods as
 * patched, compared in name order. The log must show no unpatched entry and must name the default
 * keys. The written config file must hold twelve setting lines.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace DropItemEverywhere.Tests;

public class LoadTests
{
    [Fact]
    public void LoadAppliesAllEightPatchesAndWritesTheTwelveSettings()
    {
        var session = new Session();

        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType!.Name + "." + m.Name).ToArray();
        Assert.Equal(
            new[]
            {
                "LG_PickupItem_Sync.OnStateChange", "LG_PickupItem_Sync.Setup", "LG_ResourceContainer_Storage.SpawnContent",
                "LG_WeakResourceContainer.Setup", "LocalPlayerAgent.Setup", "PlayerInteraction.UpdateWorldInteractions",
                "ResourcePackFirstPerson.UpdateInteraction", "SNet_SyncManager.OnRecallDone",
            },
            patched.OrderBy(n => n));
        Assert.DoesNotContain("=unpatched", session.Log);
        Assert.Contains("loaded; container storage key=E, surface placement key=G", session.Log);

        // Setting lines are counted as lines that contain " = " and do not start with a comment
        // sign.
        var settings = File.ReadAllLines(session.Game.Plugin.Config.ConfigFilePath).Count(l => l.Contains(" = ") && !l.StartsWith("#"));
        Assert.Equal(12, settings);
    }
}
