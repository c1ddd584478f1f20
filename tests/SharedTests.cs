/*
 * Checks the helpers the mods share through AppDomain data: craft discounts and recipes, the
 * difficulty, endless, refund and vanilla values, colour-vision palettes, a PNG decoder fed
 * hand-built files, per-copy save folders, error reporting, language choice, run-end timing,
 * player lights and the upgrade list. Each test starts at the menu with fresh saves and clears the
 * keys it sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using HarmonyLib;
using LanteFen;
using StandIn;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Xunit;

namespace AlviRex.Tests;

public class SharedTests
{
    /// <summary>
    /// xUnit makes a new instance for every test, so each one begins at the menu.
    /// </summary>
    public SharedTests() => Host.AtMenu();

    /// <summary>
    /// A null value makes the matching API act as if no mod had published anything.
    /// </summary>
    static void Clear(params string[] keys)
    {
        foreach (var key in keys) AppDomain.CurrentDomain.SetData(key, null);
    }

    [Fact]
    public void CraftCostsCombineDiscountsPatchTheMenuOnceAndScaleFromTheOriginals()
    {
        // Factors multiply and a provider that throws is skipped: 0.5 × 0.5 = 0.25.
        Clear("evrivik.craft.providers");
        CraftCosts.RegisterDiscount("a", () => 0.5f);
        CraftCosts.RegisterDiscount("b", () => 0.5f);
        CraftCosts.RegisterDiscount("broken", () => throw new InvalidOperationException());
        Assert.Equal(0.25f, CraftCosts.Factor);
        // Re-registering a name replaces its provider; a negative value counts as no discount,
        // leaving b's 0.5.
        CraftCosts.RegisterDiscount("a", () => -1f);
        Assert.Equal(0.5f, CraftCosts.Factor);
        // Values above 1 also give 0.25 here.
        CraftCosts.RegisterDiscount("a", () => 2f);
        CraftCosts.RegisterDiscount("b", () => 2f);
        Assert.Equal(0.25f, CraftCosts.Factor);

        // The second Install adds nothing: each menu method keeps one prefix, owned by the first
        // id.
        CraftCosts.Install(new Harmony("test.first"), "first");
        CraftCosts.Install(new Harmony("test.second"), "second");
        foreach (var name in new[] { "Open", "RefreshCostItems", "TryPurchase" })
            Assert.Equal(new[] { "test.first" }, Harmony.GetPatchInfo(AccessTools.Method(typeof(CraftMenu), name)).Prefixes.Select(p => p.owner));

        string Costs(BuildType type) => string.Join(",", CraftMenu._craftingCosts[type].Select(c => c.quantity));
        var menu = new CraftMenu();
        // Zero also counts as no discount, so only b halves the costs: 16 → 8 and 8,2 → 4,1.
        CraftCosts.RegisterDiscount("a", () => 0f);
        CraftCosts.RegisterDiscount("b", () => 0.5f);
        menu.Open();
        Assert.Equal(("8", "4,1"), (Costs(BuildType.Furnace), Costs(BuildType.Container)));
        // With 0.9 and 0.5 the costs land at a quarter, not at 0.45: 16 → 4, 8 → 2, and 2 → 1
        // rather than 0.
        CraftCosts.RegisterDiscount("a", () => 0.9f);
        menu.Open();
        Assert.Equal(("4", "2,1"), (Costs(BuildType.Furnace), Costs(BuildType.Container)));
        // Each open scales from the original costs, not from the last discounted ones, so 16 and
        // 8,2 come back.
        Clear("evrivik.craft.providers");
        menu.Open();
        Assert.Equal(("16", "8,2"), (Costs(BuildType.Furnace), Costs(BuildType.Container)));

        // A new recipe is in the cost table before the menu opens.
        CraftCosts.AddRecipe(BuildType.Drill, (ResourceType.IronIngot, 3), (ResourceType.Coal, 1));
        Assert.Equal("3,1", Costs(BuildType.Drill));
        menu.Open();
        // Replacing a recipe also replaces the original that discounts scale from: 10 × 0.5 = 5
        // and 2 × 0.5 = 1.
        CraftCosts.AddRecipe(BuildType.Drill, (ResourceType.IronIngot, 10), (ResourceType.Coal, 2));
        CraftCosts.RegisterDiscount("a", () => 0.5f);
        menu.Open();
        Assert.Equal("5,1", Costs(BuildType.Drill));
        Clear("evrivik.craft.providers");
    }

    [Fact]
    public void WhatOneModPublishesAnotherReads()
    {
        string[] keys = { "evrivik.difficulty.name", "evrivik.difficulty.ores", "evrivik.difficulty.levels", "evrivik.difficulty.set",
            "evrivik.endless.tier", "evrivik.refund.providers", "evrivik.refund.active", "evrivik.vanilla" };
        Clear(keys);
        // With nothing published: not installed, Normal, an ore factor of 1 and no levels, and Set
        // must not throw.
        Assert.Equal((false, "Normal", 1f, 0), (DifficultyApi.Installed, DifficultyApi.Name, DifficultyApi.OreFactor, DifficultyApi.Levels.Length));
        DifficultyApi.Set("Hard");
        // Without an endless mod the tier is 0 and EffectiveTier returns its argument.
        Assert.Equal((0, 4), (EndlessApi.Tier, EndlessApi.EffectiveTier(4)));
        Assert.Equal((0f, false), (RefundBonus.Total, RefundBonus.SalvageActive));
        Assert.False(Vanilla.Active);

        string chosen = null;
        // A name provider returning null still reads as Normal, and Set reaches the published
        // callback.
        DifficultyApi.Publish(() => null, () => 1.5f, new[] { "Easy", "Hard" }, level => chosen = level);
        DifficultyApi.Set("Hard");
        Assert.Equal((true, "Normal", 1.5f, "Hard"), (DifficultyApi.Installed, DifficultyApi.Name, DifficultyApi.OreFactor, chosen));
        // A positive count never drops below 1 (3 × 0.1 → 1; 4 × 1.5 → 6), while zero and negative
        // counts come back unchanged.
        Assert.Equal((1, 6, 0, -2), (DifficultyApi.ScaleCount(3, 0.1f), DifficultyApi.ScaleCount(4, 1.5f), DifficultyApi.ScaleCount(0, 2f), DifficultyApi.ScaleCount(-2, 2f)));
        EndlessApi.Publish(() => 6);
        // The effective tier is the larger of the published tier and the one given: 6 over 4, 7
        // over 6.
        Assert.Equal((6, 7), (EndlessApi.EffectiveTier(4), EndlessApi.EffectiveTier(7)));
        RefundBonus.Register("a", () => 0.1f, () => false);
        // a's check returns false and b's throws, which also counts as false.
        RefundBonus.Register("b", () => -0.2f, () => throw new InvalidOperationException());
        Assert.False(RefundBonus.SalvageActive);
        RefundBonus.Register("c", () => throw new InvalidOperationException(), () => true);
        // One true check turns salvage on; the total keeps only a's 0.1, as b's −0.2 is dropped
        // and c's provider throws.
        Assert.Equal((0.1f, true), (RefundBonus.Total, RefundBonus.SalvageActive));
        Vanilla.Set(true);
        Assert.True(Vanilla.Active);
        // Only a boolean true counts; a string reads as off.
        AppDomain.CurrentDomain.SetData("evrivik.vanilla", "yes");
        Assert.False(Vanilla.Active);
        Clear(keys);
    }

    [Fact]
    public void PaletteKeepsTheGamesColoursUnderNormalVisionAndAdaptsUnderTheOthers()
    {
        var usual = new Color(0.1f, 0.2f, 0.3f);
        // Good, two ores, a tier and a marker, then the fixed good and warning strings.
        string[] Choices() => new[]
        {
            Palette.Hex(Palette.Good(usual)), Palette.Hex(Palette.Ore(ResourceType.FlameOre, usual)), Palette.Hex(Palette.Ore(ResourceType.IronOre, usual)),
            Palette.Hex(Palette.Tier(6, usual)), Palette.Hex(Palette.Marker(-7, usual)), Palette.GoodHex(), Palette.WarningHex(),
        };
        // With no vision key, each call returns the game's own colour and Blink stays at 1.
        Clear(Palette.VisionKey, Palette.RedundantKey);
        string game = Palette.Hex(usual);
        Assert.Equal(new[] { game, game, game, game, game, "80ff80", "ffcc66" }, Choices());
        Assert.Equal(1f, Palette.Blink());

        // Protanopia swaps in fixed colours, but iron ore keeps the game's colour.
        AppDomain.CurrentDomain.SetData(Palette.VisionKey, (int)ColorVision.Protanopia);
        Assert.Equal(new[] { "56B4E9", "0072B2", game, "F0E442", "E69F00", "56B4E9", "F0E442" }, Choices());
        AppDomain.CurrentDomain.SetData(Palette.VisionKey, (int)ColorVision.Deuteranopia);
        // Deuteranopia shares protanopia's good colour.
        Assert.Equal("56B4E9", Palette.GoodHex());
        AppDomain.CurrentDomain.SetData(Palette.VisionKey, (int)ColorVision.Tritanopia);
        Assert.Equal(new[] { "009E73", "D55E00", game, "CC79A7", "56B4E9", "009E73", "E69F00" }, Choices());
        // Outside normal vision, Blink varies between 0.45 and 1 unless the redundant key is
        // false.
        Assert.InRange(Palette.Blink(), 0.45f, 1f);
        AppDomain.CurrentDomain.SetData(Palette.RedundantKey, false);
        Assert.Equal(1f, Palette.Blink());
        Clear(Palette.VisionKey, Palette.RedundantKey);
    }

    /// <summary>
    /// Writes the signature, then chunks of big-endian length, type, data and four zero bytes in
    /// the CRC's place, so these tests need Decode to accept a zero CRC. Width and height fill only
    /// the low byte, which keeps sides under 256; raw is every scanline with its filter byte first,
    /// compressed as one zlib stream.
    /// </summary>
    static byte[] Png(int width, int height, byte colorType, byte[] raw, byte depth = 8, byte interlace = 0, params (string Type, byte[] Data)[] extra)
    {
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        void Chunk(string type, byte[] data)
        {
            png.Write(new[] { (byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length });
            png.Write(Encoding.ASCII.GetBytes(type));
            png.Write(data);
            png.Write(new byte[4]);
        }
        Chunk("IHDR", new byte[] { 0, 0, 0, (byte)width, 0, 0, 0, (byte)height, depth, colorType, 0, 0, interlace });
        foreach (var (type, data) in extra) Chunk(type, data);
        var zlib = new MemoryStream();
        using (var z = new ZLibStream(zlib, CompressionLevel.Optimal, true)) z.Write(raw);
        Chunk("IDAT", zlib.ToArray());
        Chunk("IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    /// <summary>
    /// Each grey value becomes RGBA with full alpha, the layout Decode returns.
    /// </summary>
    static byte[] Grey(params int[] values) => values.SelectMany(v => new[] { (byte)v, (byte)v, (byte)v, (byte)255 }).ToArray();

    [Fact]
    public void PngLoaderDecodesEachColourTypeAndFilterAndRefusesWhatItCannotRead()
    {
        // Sub, then Up: row 0 is 10 and 10+5=15; row 1 adds the row above, giving 11 and 17.
        Assert.Equal(Grey(10, 15, 11, 17), PngLoader.Decode(Png(2, 2, 0, new byte[] { 1, 10, 5, 2, 1, 2 }), out _, out _));
        // Average: 10 + (0+100)/2 = 60, then 10 + (60+50)/2 = 65.
        Assert.Equal(Grey(100, 50, 60, 65), PngLoader.Decode(Png(2, 2, 0, new byte[] { 0, 100, 50, 3, 10, 10 }), out _, out _));
        // Paeth: at x=0 the byte above (10) wins, giving 15; at x=1, a=15, b=20 and c=10 make
        // p=25, nearest b, so 5+20=25.
        Assert.Equal(Grey(10, 20, 15, 25), PngLoader.Decode(Png(2, 2, 0, new byte[] { 0, 10, 20, 4, 5, 5 }), out int w, out int h));
        Assert.Equal((2, 2), (w, h));
        Assert.Equal(new byte[] { 1, 2, 3, 255 }, PngLoader.Decode(Png(1, 1, 2, new byte[] { 0, 1, 2, 3 }), out _, out _));
        var palette = ("PLTE", new byte[] { 10, 20, 30, 40, 50, 60 });
        // Entry 0 takes tRNS's alpha of 128; entry 1 has no tRNS byte and stays at 255.
        Assert.Equal(new byte[] { 10, 20, 30, 128, 40, 50, 60, 255 },
            PngLoader.Decode(Png(2, 1, 3, new byte[] { 0, 0, 1 }, extra: new[] { palette, ("tRNS", new byte[] { 128 }) }), out _, out _));
        Assert.Equal(new byte[] { 7, 7, 7, 9 }, PngLoader.Decode(Png(1, 1, 4, new byte[] { 0, 7, 9 }), out _, out _));
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, PngLoader.Decode(Png(1, 1, 6, new byte[] { 0, 1, 2, 3, 4 }), out _, out _));

        // Rows are flipped: the top row (10) comes second, as Unity textures start at the bottom.
        var texture = PngLoader.LoadTexture(Png(1, 2, 0, new byte[] { 0, 10, 0, 20 }));
        Assert.Equal(new[] { 20 / 255f, 10 / 255f }, texture.GetPixels().Select(c => c.r));

        var good = Png(1, 1, 0, new byte[] { 0, 1 });
        // A wrong signature, a file cut at 20 bytes, 16-bit depth, interlacing and a palette index
        // past both entries each throw.
        Assert.Equal("pas un PNG", Assert.Throws<InvalidDataException>(() => PngLoader.Decode(Encoding.ASCII.GetBytes("GIF89a...."), out _, out _)).Message);
        Assert.Equal("PNG tronqué", Assert.Throws<InvalidDataException>(() => PngLoader.Decode(good[..20], out _, out _)).Message);
        Assert.Equal("PNG 8 bits non entrelacé attendu", Assert.Throws<NotSupportedException>(() => PngLoader.Decode(Png(1, 1, 0, new byte[] { 0, 1, 1 }, depth: 16), out _, out _)).Message);
        Assert.Throws<NotSupportedException>(() => PngLoader.Decode(Png(1, 1, 0, new byte[] { 0, 1 }, interlace: 1), out _, out _));
        Assert.Equal("couleur hors palette", Assert.Throws<InvalidDataException>(() => PngLoader.Decode(Png(1, 1, 3, new byte[] { 0, 2 }, extra: palette), out _, out _)).Message);
    }

    [Fact]
    public void TheFirstCopyGetsTheUsualFolderAndTheNextATestCopyOfTheSaves()
    {
        // The first copy has index 0, no suffix, the usual folder and evrivik_ file names.
        Assert.Equal((0, "", Host.Saves), (GameInstance.Index, GameInstance.Suffix, SaveSlotApi.Directory));
        Assert.Equal(Path.Combine(Host.Saves, "evrivik_notes"), SaveSlotApi.PathOf("notes"));
        int version = SaveSlotApi.Version;
        SaveSlotApi.BumpVersion();
        Assert.Equal(version + 1, SaveSlotApi.Version);
        File.WriteAllText(Path.Combine(Host.Saves, "old.txt"), "old");
        // Migrate leaves an existing target as it is and fills only a missing one.
        SaveSlotApi.Migrate(Path.Combine(Host.Saves, "old.txt"), "mod.json");
        Assert.Equal("player mod", File.ReadAllText(SaveSlotApi.PathOf("mod.json")));
        SaveSlotApi.Migrate(Path.Combine(Host.Saves, "old.txt"), "new.json");
        Assert.Equal("old", File.ReadAllText(SaveSlotApi.PathOf("new.json")));

        // A second copy of the game: slot 0 is this process's.
        object slot0 = AppDomain.CurrentDomain.GetData("evrivik.instance.mutex");
        // Clearing the stored index while slot 0's mutex is held makes the next read take slot 1.
        Clear("evrivik.instance.index");
        try
        {
            string folder = Path.Combine(Host.Saves, "coop_test_2");
            Assert.Equal((1, "_test2", folder), (GameInstance.Index, GameInstance.Suffix, SaveSlotApi.Directory));
            // The new folder gets the player's mod files and persistent save, but not game.save or
            // other files, and SaveSystem's paths move into it.
            Assert.Equal(new[] { "evrivik_mod.json", "evrivik_new.json", "persistent.save" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal((folder + "/game.save", folder + "/persistent.save"), (SaveSystem.GameFileName, SaveSystem.PersistentFileName));
            // Back as slot 0, the slot-1 mutex taken here counts as one other copy.
            AppDomain.CurrentDomain.SetData("evrivik.instance.index", 0);
            Assert.Equal(1, GameInstance.OthersRunning());
        }
        finally
        {
            (AppDomain.CurrentDomain.GetData("evrivik.instance.mutex") as IDisposable)?.Dispose();
            // Restoring the first mutex, the index and the default paths leaves later tests as the
            // only copy.
            AppDomain.CurrentDomain.SetData("evrivik.instance.mutex", slot0);
            AppDomain.CurrentDomain.SetData("evrivik.instance.index", 0);
            SaveSystem.GameFileName = SaveSystem.PersistentFileName = null;
        }
        Assert.Equal(0, GameInstance.OthersRunning());
    }

    [Fact]
    public void SafeReportsOnceLangFollowsTheLocaleAndRunEndWaitsForTheLastSecond()
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            // The same label and exception given twice are reported once; Prefix returns true when
            // its action throws, and the action's result otherwise.
            Safe.Run("Essai", () => throw new InvalidOperationException("boom"));
            Safe.Run("Essai", () => throw new InvalidOperationException("boom"));
            Assert.True(Safe.Prefix("Préfixe", () => throw new InvalidOperationException("boom")));
            Assert.False(Safe.Prefix("Préfixe", () => false));
        }
        finally { Console.SetOut(console); }
        // Exactly one captured line carries the report.
        Assert.Single(output.ToString().Split('\n'), l => l.Contains("Essai : InvalidOperationException : boom"));

        // A French locale picks French; English or no locale picks English.
        foreach (var (code, expected) in new[] { ("fr-FR", "fr"), ("en", "en"), (null, "en") })
        {
            LocalizationSettings.SelectedLocale = code == null ? null : Locale.CreateLocale(code);
            Assert.Equal(expected, Lang.Pick("fr", "en"));
        }

        // A 0.02 s frame carries the tick from 0.99 to 1 while the timer is at 0.
        Engine.Step(0.02f);
        var game = new Game { started = true, _runTimerTick = 0.99f, _runTimer = 0f };
        Assert.True(RunEnd.WillEndThisFrame(game));
        // Any one change stops the end: paused, already ended, not started, a second left on the
        // timer, or a tick that 0.02 cannot carry to 1.
        foreach (Action<Game> change in new Action<Game>[] { g => g.paused = true, g => g._runEnded = true, g => g.started = false, g => g._runTimer = 1f, g => g._runTimerTick = 0.5f })
        {
            var other = new Game { started = true, _runTimerTick = 0.99f, _runTimer = 0f };
            change(other);
            Assert.False(RunEnd.WillEndThisFrame(other));
        }
        Assert.False(RunEnd.WillEndThisFrame(null));
    }

    [Fact]
    public void PlayerLightsGrowOnceATransformAndTheUtilitiesKnowThePlayerAndThePlugins()
    {
        // The small mask shares the renderer's component, so that transform must grow once: 1.5,
        // not 2.25.
        LightEmitter Emitter()
        {
            var e = new LightEmitter { lightRenderer = new Component(), bigMask = new Component() };
            e.smallMask = e.lightRenderer;
            return e;
        }
        var mine = Emitter();
        PlayerLight.Scale(mine, 1.5f);
        Assert.Equal((1.5f, 1.5f), (mine.lightRenderer.transform.localScale.x, mine.bigMask.transform.localScale.x));
        var build = new Build();
        // A light under a Build keeps its scale.
        var lamp = Emitter();
        lamp.transform.parent = build.transform;
        PlayerLight.Scale(lamp, 1.5f);
        Assert.Equal(1f, lamp.lightRenderer.transform.localScale.x);

        // Only a Player counts; a Driller or null does not.
        Assert.Equal((true, false, false), (new Player().IsPlayer(), new Driller().IsPlayer(), ((Driller)null).IsPlayer()));
        var plugin = Il2CppUtil.Plugins().Single();
        Assert.Equal(Plugin.Guid, Il2CppUtil.Guid((BepInEx.Unity.IL2CPP.BasePlugin)plugin.Instance));
    }

    [Fact]
    public void TheUpgradeListIsReadThroughItsCheckedLayout()
    {
        // The two-entry list checks out: satchel capacity at 1, drill damage at 0, and a value
        // outside the enum gives -1.
        Assert.True(Il2CppUpgradeList.LayoutValid);
        Assert.Contains("contrôle OK", Il2CppUpgradeList.Layout);
        Assert.Equal(2, Il2CppUpgradeList.Count);
        Assert.Equal((1, 0, -1), (Il2CppUpgradeList.IndexOf(UpgradeType.PlayerSatchelCapacity), Il2CppUpgradeList.IndexOf(UpgradeType.PlayerDrillDamage), Il2CppUpgradeList.IndexOf((UpgradeType)42)));
        // A duplicate raises the count to 3, but IndexOf still finds the first.
        UpgradeManager.Upgrades.Add(new UpgradeManager.UpgradeData { upgradeType = UpgradeType.PlayerDrillDamage });
        try
        {
            Assert.Equal((3, 0), (Il2CppUpgradeList.Count, Il2CppUpgradeList.IndexOf(UpgradeType.PlayerDrillDamage)));
            Assert.Equal("interop lit type=0, values=4, costs=4", Il2CppUpgradeList.InteropView(1));
            // An index past the end reports the exception's type name instead of throwing.
            Assert.Equal("interop : ArgumentOutOfRangeException", Il2CppUpgradeList.InteropView(9));
        }
        finally { UpgradeManager.Upgrades.RemoveAt(2); }
    }
}
