using System;

namespace LanteFen;

/// <summary>
/// Bridge towards the endless mode of the mod that owns it.
///
/// The mods share the running AppDomain: this is the same pattern as
/// DifficultyApi. When it is absent, tiers are simply not applied.
/// </summary>
internal static class EndlessApi
{
    const string TierKey = "evrivik.endless.tier";

    /// <summary>Tiers applied; 0 = mode disabled or not installed.</summary>
    public static int Tier
    {
        get
        {
            // Called on each read, so a tier change by the owner is seen at once.
            return AppDomain.CurrentDomain.GetData(TierKey) is Func<int> tier ? tier() : 0;
        }
    }

    /// <summary>
    /// Tier to apply to a save: the greater of the save's tier and the
    /// published one.
    /// </summary>
    public static int EffectiveTier(int saveTier) => Math.Max(saveTier, Tier);

    public static void Publish(Func<int> tier)
    {
        // A later Publish replaces the earlier delegate.
        AppDomain.CurrentDomain.SetData(TierKey, tier);
    }
}
