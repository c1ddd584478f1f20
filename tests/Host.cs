using System;
using System.IO;
using System.Linq;
using AlviRex;
using BepInEx.Unity.IL2CPP;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlviRex.Tests;

/// <summary>Does the host's part once per test run: the saves folder, then the plug-in loaded as BepInEx loads it.</summary>
internal static class Host
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "alvirex-tests-" + Environment.ProcessId);
    public const int Top = Const.MapHeight - 1;

    static Host()
    {
        Directory.CreateDirectory(Root);
        Application.persistentDataPath = Directory.CreateDirectory(Path.Combine(Root, "saves")).FullName;
        IL2CPPChainloader.Initialize(Root).LoadPlugins(typeof(Plugin).Assembly);
    }

    public static string Saves => Application.persistentDataPath;
    public static string Tutorial => Path.Combine(Saves, "AlviRex");
    public static string ConfigText => File.ReadAllText(Path.Combine(Root, "BepInEx", "config", Plugin.Guid + ".cfg"));
    public static bool Done => ((Func<bool>)AppDomain.CurrentDomain.GetData("evrivik.tutorial.done"))();

    /// <summary>At the main menu, with a player's saves and one other file in the saves folder.</summary>
    public static void AtMenu()
    {
        Game.Instance?.ReturnToMainMenu();
        Engine.Step();
        if (Directory.Exists(Tutorial)) Directory.Delete(Tutorial, true);
        foreach (var file in Directory.GetFiles(Saves)) File.Delete(file);
        SaveSystem.SavePersistent(new PersistentSaveData { RunCount = 7, Tier = 4 });
        File.WriteAllText(SaveSystem.GameFileName, "player run");
        File.WriteAllText(Path.Combine(Saves, "evrivik_mod.json"), "player mod");
        File.WriteAllText(Path.Combine(Saves, "notes.txt"), "other");
    }

    /// <summary>Calls the published start with the main menu, as the suite's main-menu mod does.</summary>
    public static void Launch() =>
        ((Action<MainMenuController>)AppDomain.CurrentDomain.GetData("evrivik.tutorial.start"))(new MainMenuController());

    /// <summary>Starts the tutorial from the menu and fills the run's map: dirt, then ores on layers 1 and 2, one tile on layer 3.</summary>
    public static Game Start()
    {
        AtMenu();
        Launch();
        for (int y = Top; y > Top - 30; y--)
            for (int x = 0; x < Const.MapWidth; x++)
                BlockManager.Instance.tiles[new Vector3Int(x, y, 0)] = new Tile { layer = 1 + (Top - y) / 10, ResourceType = ResourceType.Stone };
        for (int x = 0; x < 6; x++)
        {
            BlockManager.Instance.tiles[new Vector3Int(x, Top - 4, 0)].ResourceType = ResourceType.IronOre;
            BlockManager.Instance.tiles[new Vector3Int(x, Top - 12, 0)].ResourceType = ResourceType.CopperOre;
            BlockManager.Instance.tiles[new Vector3Int(x, Top - 15, 0)].ResourceType = ResourceType.Coal;
        }
        Engine.Step();
        return Game.Instance;
    }

    /// <summary>The player digs the tile until it breaks.</summary>
    public static void Dig(int x, int y)
    {
        var cell = new Vector3Int(x, y, 0);
        while (BlockManager.Instance.GetTile(cell) != null && BlockManager.Instance.ModifyTileDurability(cell, 1f, Game.Instance.player)) { }
    }

    /// <summary>Steps frames, pressing the keys on the first one.</summary>
    public static void Frames(int count, params Key[] keys)
    {
        for (int i = 0; i < count; i++) Engine.Step(1f / 60f, i == 0 ? keys : null);
    }

    public static (string Kind, Rect Rect, string Text) Drawn(string text) =>
        Engine.Screen.FirstOrDefault(d => d.Text.Contains(text));

    public static Event Mouse(EventType type, Vector2 at, int button = 0) => new() { type = type, mousePosition = at, button = button };

    public static Vector2 Center(Rect r) => new(r.x + r.width / 2, r.y + r.height / 2);
}
