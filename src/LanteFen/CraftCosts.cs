using System;
using System.Collections.Generic;
using BepInEx.Core.Logging.Interpolation;
using HarmonyLib;
using UnityEngine;

namespace LanteFen;

/// <summary>
/// Hooks shared between the mods, centralised here so that several
/// plugins can each add their own.
///
/// The first mod to call <see cref="Install"/> owns the patches; the
/// others only register their discounts.
/// </summary>
internal static class CraftCosts
{
    /// <summary>
    /// Keys into data shared by every mod in the process. Each mod's copy of this class must use
    /// the same strings to find the same owner and providers.
    /// </summary>
    const string OwnerKey = "evrivik.craft.owner";
    const string ProvidersKey = "evrivik.craft.providers";

    /// <summary>A recipe may not be reduced below this share: no free parts.</summary>
    const float MinFactor = 0.25f;

    /// <summary>
    /// Sync scans only BuildType values 0 to 511, so recipes with higher ids are never scaled.
    /// </summary>
    const int MaxBuildId = 512;

    /// <summary>
    /// Game quantities per BuildType value, captured before any scaling. Only the owner fills this.
    /// </summary>
    static readonly Dictionary<int, int[]> Originals = new();
    static float _appliedFactor = 1f;
    static bool _isOwner;

    /// <summary>
    /// Registers a discount provider (for instance the save's drill tier).
    /// Providers are combined multiplicatively and identified by `id`, so
    /// re-registering the same id simply replaces the previous one.
    /// </summary>
    public static void RegisterDiscount(string id, Func<float> discount)
    {
        // The AppDomain object is the one lock all mods' assemblies can share, so two mods
        // registering at once cannot lose each other's entry.
        lock (AppDomain.CurrentDomain)
        {
            Dictionary<string, Func<float>> providers =
                AppDomain.CurrentDomain.GetData(ProvidersKey) as Dictionary<string, Func<float>>
                ?? new Dictionary<string, Func<float>>();

            providers[id] = discount;
            AppDomain.CurrentDomain.SetData(ProvidersKey, providers);
        }
    }

    /// <summary>Combined cost factor, clamped to avoid "free" crafts.</summary>
    public static float Factor
    {
        get
        {
            float factor = 1f;

            if (AppDomain.CurrentDomain.GetData(ProvidersKey) is Dictionary<string, Func<float>> providers)
            {
                foreach (Func<float> discount in providers.Values)
                {
                    try
                    {
                        // Each provider removes at most 90%. Example: discounts 0.5 and 0.5 give
                        // 0.5 × 0.5 = 0.25.
                        factor *= 1f - Mathf.Clamp(discount(), 0f, 0.9f);
                    }
                    catch (Exception)
                    {
                        // a misbehaving provider must not block the others
                    }
                }
            }

            // Example: discounts 0.9 and 0.9 give 0.01, which is raised to 0.25.
            return Mathf.Max(MinFactor, factor);
        }
    }

    public static void Install(Harmony harmony, string owner)
    {
        lock (AppDomain.CurrentDomain)
        {
            // The first caller wins. Later callers return without patching and keep _isOwner
            // false, so their Sync does nothing.
            if (AppDomain.CurrentDomain.GetData(OwnerKey) is not null)
            {
                return; // another mod already owns the patches
            }

            AppDomain.CurrentDomain.SetData(OwnerKey, owner);
            _isOwner = true;
        }

        // One prefix on opening, refresh and purchase, so costs are current both when shown and
        // when paid. Methods this game build lacks are skipped.
        HarmonyMethod sync = new(typeof(CraftCosts), nameof(SyncPrefix));

        foreach (string method in new[] { nameof(CraftMenu.Open), nameof(CraftMenu.RefreshCostItems), nameof(CraftMenu.TryPurchase) })
        {
            System.Reflection.MethodInfo? target = AccessTools.Method(typeof(CraftMenu), method);
            if (target is not null)
            {
                harmony.Patch(target, prefix: sync);
            }
        }
    }

    /// <summary>
    /// Applies the cost reduction just before each recipe use: restores
    /// the original values then rescales them, so changing the factor
    /// takes effect immediately without accumulating rounding errors.
    /// </summary>
    static void SyncPrefix()
    {
        Safe.Run("Coûts de craft", Sync);
    }

    public static void Sync()
    {
        if (!_isOwner)
        {
            return;
        }

        Il2CppSystem.Collections.Generic.Dictionary<BuildType, Il2CppSystem.Collections.Generic.List<Build.ResourceTypeQuantity>>? costs =
            CraftMenu._craftingCosts;
        if (costs is null)
        {
            return;
        }

        float factor = Factor;
        // When false, the lists already hold this factor's values, and only new or resized recipes
        // are rewritten.
        bool changed = !Mathf.Approximately(factor, _appliedFactor);

        // A recipe whose length no longer matches its snapshot, or that AddRecipe
        // replaced, gets a fresh snapshot of its current values (whatever the
        // factor), so it is never read out of range.
        for (int i = 0; i < MaxBuildId; i++)
        {
            BuildType type = (BuildType)i;
            if (!costs.ContainsKey(type))
            {
                continue;
            }

            Il2CppSystem.Collections.Generic.List<Build.ResourceTypeQuantity> list = costs[type];
            if (!Originals.TryGetValue(i, out int[]? original) || original.Length != list.Count)
            {
                original = new int[list.Count];
                for (int j = 0; j < list.Count; j++)
                {
                    original[j] = list[j].quantity;
                }
                Originals[i] = original;
                changed = true; // re-apply the factor on the fresh snapshot
            }

            if (!changed)
            {
                continue; // nothing to change, skip the list copy
            }

            for (int j = 0; j < list.Count; j++)
            {
                Build.ResourceTypeQuantity resource = list[j];
                // Example: original 3 at factor 0.25 gives CeilToInt(0.75) = 1, and never less
                // than 1. A factor of 1 or more restores the originals exactly.
                resource.quantity = factor >= 1f
                    ? original[j]
                    : Mathf.Max(1, Mathf.CeilToInt(original[j] * factor));
                list[j] = resource; // structs are copied, hence the write back
            }
        }

        // Set only after every recipe holds this factor's values.
        _appliedFactor = factor;
    }

    /// <summary>
    /// Replaces the game's recipe for `type` entirely with the given
    /// ingredients.
    /// </summary>
    public static void AddRecipe(BuildType type, params (ResourceType resourceType, int quantity)[] ingredients)
    {
        Il2CppSystem.Collections.Generic.Dictionary<BuildType, Il2CppSystem.Collections.Generic.List<Build.ResourceTypeQuantity>> costs =
            CraftMenu._craftingCosts;

        // Quantities are stored as given, with no minimum and no discount applied here.
        Il2CppSystem.Collections.Generic.List<Build.ResourceTypeQuantity> list = new();
        foreach ((ResourceType resourceType, int quantity) in ingredients)
        {
            list.Add(new Build.ResourceTypeQuantity { resourceType = resourceType, quantity = quantity });
        }

        costs[type] = list;
        // The old snapshot belongs to the replaced recipe: the next Sync snapshots this one.
        Originals.Remove((int)type);
    }
}
