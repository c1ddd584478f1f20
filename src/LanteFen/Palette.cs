using System;
using UnityEngine;

namespace LanteFen;

/// <summary>
/// Colour vision chosen by the player. Another mod stores it as an int, so Normal is 0.
/// </summary>
internal enum ColorVision { Normal, Protanopia, Deuteranopia, Tritanopia }

/// <summary>
/// Colours marking state (good, bad, warning, ore readings…), adapted to
/// the main forms of colour blindness once a vision other than normal is
/// chosen. Under normal vision every colour stays the game's own.
/// </summary>
internal static class Palette
{
    static readonly Color Black = C(0x000000);
    static readonly Color Orange = C(0xE69F00);
    static readonly Color SkyBlue = C(0x56B4E9);
    static readonly Color Green = C(0x009E73);
    static readonly Color Yellow = C(0xF0E442);
    static readonly Color Blue = C(0x0072B2);
    static readonly Color Vermillion = C(0xD55E00);
    static readonly Color Purple = C(0xCC79A7);
    static readonly Color White = C(0xFFFFFF);
    static readonly Color Grey = C(0x6E6E6E);

    public const string VisionKey = "evrivik.colorblind.vision";
    public const string RedundantKey = "evrivik.colorblind.redundant";

    /// <summary>
    /// Stored as an int. Unset means Normal.
    /// </summary>
    public static ColorVision Vision =>
        AppDomain.CurrentDomain.GetData(VisionKey) is int v
            ? (ColorVision)v
            : ColorVision.Normal;

    public static bool Adapted => Vision is not ColorVision.Normal;

    /// <summary>
    /// Unset (null) counts as on: only an explicit false turns cues off. Always off under normal
    /// vision.
    /// </summary>
    public static bool Redundant =>
        Adapted && AppDomain.CurrentDomain.GetData(RedundantKey) as bool? != false;

    /// <summary>
    /// Protanopia and deuteranopia share one set of choices.
    /// </summary>
    static bool RedGreen => Vision is ColorVision.Protanopia or ColorVision.Deuteranopia;

    public static Color Good(Color usual)
        => Adapted ? (RedGreen ? SkyBlue : Green) : usual;

    public static Color Bad(Color usual)
        => Adapted ? Vermillion : usual;

    public static Color Warning(Color usual)
        => Adapted ? (RedGreen ? Yellow : Orange) : usual;

    public static Color Danger(Color usual)
        => Adapted ? (RedGreen ? Vermillion : C(0xFF2020)) : usual;

    public static Color Accent(Color usual)
        => Adapted ? (RedGreen ? SkyBlue : Purple) : usual;

    /// <summary>
    /// White is only a placeholder: under an adapted vision Good never returns its argument. The
    /// result is six hex digits with no "#".
    /// </summary>
    public static string GoodHex(string usual = "80ff80")
        => Adapted ? Hex(Good(White)) : usual;

    public static string BadHex(string usual = "ff8080")
        => Adapted ? Hex(Bad(White)) : usual;

    public static string WarningHex(string usual = "ffcc66")
        => Adapted ? Hex(Warning(White)) : usual;

    /// <summary>
    /// Colour of each ore (ResourceType) under an adapted vision; ores not
    /// listed keep the game's colour.
    /// </summary>
    public static Color Ore(ResourceType type, Color usual)
    {
        if (!Adapted)
        {
            return usual;
        }

        bool tritanopia = Vision == ColorVision.Tritanopia;
        return type switch
        {
            ResourceType.DarkOre => Grey,
            ResourceType.FlameOre => tritanopia ? Vermillion : Blue,
            ResourceType.MagmaOre => Orange,
            ResourceType.KarmaOre => White,
            ResourceType.SapphireOre => tritanopia ? C(0xFFB0B0) : Yellow,
            ResourceType.GlitterOre => SkyBlue,
            ResourceType.BubbleOre => tritanopia ? Blue : Purple,
            ResourceType.IndigoOre => tritanopia ? C(0x7F0000) : Green,
            ResourceType.FlameShield => tritanopia ? Black : Vermillion,
            _ => usual,
        };
    }

    public static Color Tier(int level, Color usual)
    {
        if (!Adapted || level <= 0)
        {
            return usual;
        }

        Color[] steps = Vision == ColorVision.Tritanopia
            ? new[] { SkyBlue, Vermillion, White, Purple }
            : new[] { Blue, Orange, White, Yellow };
        // Level 4 and above all use the last step. Example: level 6 gives index 3.
        return steps[Mathf.Clamp(level, 1, steps.Length) - 1];
    }

    /// <summary>
    /// Colour of a marker by its index, cycling through a palette suited to
    /// the chosen vision.
    /// </summary>
    public static Color Marker(int index, Color usual)
    {
        if (!Adapted)
        {
            return usual;
        }

        Color[] sequence = Vision == ColorVision.Tritanopia
            ? new[] { Vermillion, White, SkyBlue, C(0xFFB0B0), Green }
            : new[] { Yellow, SkyBlue, Orange, White, Purple };
        // Negative indexes cycle too. Example: −7 gives 7 % 5 = 2.
        return sequence[Math.Abs(index) % sequence.Length];
    }

    /// <summary>
    /// Redundant cue: a blinking brightness factor, so that the state does
    /// not rest on colour alone; 1 when redundant cues are off.
    /// </summary>
    public static float Blink(float speed = 3f)
        => Redundant ? 0.45f + 0.55f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * speed)) : 1f;

    /// <summary>
    /// Channels are clamped to 0–1 first. Example: pure red gives "FF0000".
    /// </summary>
    public static string Hex(Color c)
        => $"{Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255):X2}{Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255):X2}{Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255):X2}";

    /// <summary>
    /// Shifts bind tighter than &amp;. Example: 0x336699 gives r 0.2, g 0.4, b 0.6.
    /// </summary>
    static Color C(int rgb) => new((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f);
}
