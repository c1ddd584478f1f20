using System.Collections.Generic;
using BepInEx;
using BepInEx.Unity.IL2CPP;

namespace LanteFen;

/// <summary>
/// Small Il2Cpp helpers the feature modules kept redefining.
/// </summary>
internal static class Il2CppUtil
{
    /// <summary>
    /// Damage source check: Il2Cpp keeps its own cast (Il2CppObjectBase),
    /// the C# `as` operator does not see it.
    /// </summary>
    public static bool IsPlayer(this Driller? driller)
    {
        // A null driller gives false. TryCast gives null when the underlying object is not a
        // Player.
        return driller is not null && driller.TryCast<Player>() != null;
    }

    /// <summary>
    /// GUID of a plugin of this runtime, read from its metadata.
    /// </summary>
    public static string Guid(BasePlugin plugin)
    {
        // GUID taken from the plugin's BepInPlugin metadata.
        return MetadataHelper.GetMetadata(plugin).GUID;
    }

    /// <summary>
    /// Every plugin loaded by this runtime, enumerated through its own
    /// chainloader. Empty before the chainloader is up.
    /// </summary>
    public static IEnumerable<PluginInfo> Plugins()
    {
        // Checked when enumeration starts, not when the method is called. Before the chainloader
        // exists, the sequence is empty and nothing throws.
        if (IL2CPPChainloader.Instance is null)
        {
            yield break;
        }

        foreach (PluginInfo plugin in IL2CPPChainloader.Instance.Plugins.Values)
        {
            yield return plugin;
        }
    }
}
