using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace LanteFen;

/// <summary>
/// Link between the mod that owns the difficulty setting and the other
/// mods, without making any of them a hard dependency: the values live
/// in the application domain, so no assembly reference is needed.
/// </summary>
internal static class DifficultyApi
{
    /// <summary>
    /// Shared AppDomain keys: publisher and readers need no reference to each other's assembly.
    /// </summary>
    const string NameKey = "evrivik.difficulty.name";
    const string OresKey = "evrivik.difficulty.ores";
    const string LevelsKey = "evrivik.difficulty.levels";
    const string SetterKey = "evrivik.difficulty.set";

    public const string Normal = "Normal";

    /// <summary>True as soon as the contract has been published.</summary>
    public static bool Installed => AppDomain.CurrentDomain.GetData(LevelsKey) is string[];

    public static string Name
    {
        get
        {
            // A published delegate that returns null still yields Normal.
            return AppDomain.CurrentDomain.GetData(NameKey) is Func<string> name
                ? name() ?? Normal
                : Normal;
        }
    }

    /// <summary>Ore factor of the current difficulty, 1 when none is published.</summary>
    public static float OreFactor
    {
        get
        {
            // The delegate is called on each read, so the owner's current value is seen. The value
            // is not range-checked.
            return AppDomain.CurrentDomain.GetData(OresKey) is Func<float> ores
                ? ores()
                : 1f;
        }
    }

    /// <summary>
    /// Never null: empty until levels are published.
    /// </summary>
    public static string[] Levels => AppDomain.CurrentDomain.GetData(LevelsKey) as string[] ?? Array.Empty<string>();

    /// <summary>
    /// Switches the save's difficulty through the owner mod. Does nothing
    /// when no owner has published a setter.
    /// </summary>
    public static void Set(string level)
    {
        if (AppDomain.CurrentDomain.GetData(SetterKey) is Action<string> setter)
        {
            setter(level);
        }
    }

    /// <summary>
    /// Installed looks only at the levels entry. Publishing again replaces all four values.
    /// </summary>
    public static void Publish(Func<string> name, Func<float> ores, string[] levels, Action<string> setter)
    {
        AppDomain.CurrentDomain.SetData(NameKey, name);
        AppDomain.CurrentDomain.SetData(OresKey, ores);
        AppDomain.CurrentDomain.SetData(LevelsKey, levels);
        AppDomain.CurrentDomain.SetData(SetterKey, setter);
    }

    /// <summary>
    /// Scales a positive count by a difficulty factor, never below 1;
    /// zero and negative counts are returned unchanged.
    /// </summary>
    public static int ScaleCount(int count, float factor)
    {
        // Example: 3 × 0.1 rounds to 0 and is raised to 1. 4 × 1.5 gives 6.
        return count > 0 ? Mathf.Max(1, Mathf.RoundToInt(count * factor)) : count;
    }
}
