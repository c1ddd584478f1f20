using System;

namespace LanteFen;

/// <summary>
/// Language of the game's UI: the mods' lines are bilingual, anchored on
/// the game's own locale, whatever the system.
/// </summary>
internal static class Lang
{
    public static bool IsFrench
    {
        get
        {
            try
            {
                // Before localisation is ready the locale can be null. That case and any exception
                // fall back to English.
                string? code = UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale?.Identifier.Code;
                return code is not null && code.StartsWith("fr", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// French comes first and English second. The locale is checked on every call.
    /// </summary>
    public static string Pick(string fr, string en) => IsFrench ? fr : en;
}
