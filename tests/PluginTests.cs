/*
 * Checks what loading the plug-in once leaves behind: the four keys in its config file, the
 * tutorial start and done delegates published in AppDomain data, and Harmony patches owned by its
 * id.
 */
using System;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace AlviRex.Tests;

public class PluginTests
{
    [Fact]
    public void LoadBindsConfigPublishesEntriesAndPatches()
    {
        string config = Host.ConfigText;
        foreach (var key in new[] { "MoveKey = ", "TextSpeed = ", "ContinueKey = ", "JournalKey = " })
            Assert.Contains(key, config);
        Assert.IsType<Action<MainMenuController>>(AppDomain.CurrentDomain.GetData("evrivik.tutorial.start"));
        Assert.IsType<Func<bool>>(AppDomain.CurrentDomain.GetData("evrivik.tutorial.done"));
        var owners = Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners).Distinct();
        Assert.Contains(Plugin.Guid, owners);
        var dig = Harmony.GetPatchInfo(AccessTools.Method(typeof(BlockManager), nameof(BlockManager.ModifyTileDurability)));
        // Counts every owner's patches on the dig method together.
        Assert.Equal((2, 2), (dig.Prefixes.Count, dig.Postfixes.Count));
    }
}
