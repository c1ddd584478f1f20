// Stand-in for the game's own types, which can't be had here: plain data that the start (or a
// test) fills, with the few rules that the tutorial rests on (digging gives the broken tile's
// resource, XP raises the level, crafting pays its costs, saves are real files). Methods that the
// project patches are real methods that are never inlined, so the patches take.
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Collections.Generic;
using UnityEngine;

public enum ResourceType
{
    None, Stone, Coal, MetallurgicalCoal, Cryovex, Pyrolytic, IronOre, CopperOre, IronIngot, CopperIngot,
    DarkOre, FlameOre, MagmaOre, KarmaOre, SapphireOre, GlitterOre, BubbleOre, IndigoOre, FlameShield,
}

public enum BuildType { Container, Furnace, Drill }

public enum UpgradeType { PlayerSatchelCapacity, PlayerDrillDamage }

public static class Const
{
    public const int MapWidth = 40;
    public const int MapHeight = 60;
    public const int LayersCount = 6;
}

public class Game : MonoBehaviour
{
    public static Game Instance;
    /// <summary>The Computer's tile, at the base, one row above the map's top row.</summary>
    public static Vector3Int ComputerPos = new(Const.MapWidth / 2, Const.MapHeight, 0);

    public Player player;
    public MainContainer mainContainer;
    public PersistentSaveData persistent;
    public bool _runEnded, paused, started;
    public float _runTimer = 600f, _runTimerTick;

    /// <summary>Ends the run and goes back to the main menu.</summary>
    public void ReturnToMainMenu()
    {
        _runEnded = true;
        Instance = null;
        BlockManager.Instance = null;
        BuildManager.Instance = null;
        UpgradeManager.Instance = null;
        RunXPManager.Instance = null;
    }
}

public class MainMenuController : MonoBehaviour
{
    /// <summary>Starts a new run from the saves: the base, the player beside the Computer, an empty map.</summary>
    public void NewGame()
    {
        var player = new Player();
        player.transform.position = new Vector3(Game.ComputerPos.x - 2.5f, Game.ComputerPos.y + 0.5f, 0f);
        var main = new MainContainer { BuildType = BuildType.Container, Position = new Vector3Int(Game.ComputerPos.x + 1, Game.ComputerPos.y, 0) };
        BlockManager.Instance = new BlockManager();
        BuildManager.Instance = new BuildManager();
        BuildManager.Instance.builds.Add(main);
        UpgradeManager.Instance = new UpgradeManager();
        RunXPManager.Instance = new RunXPManager();
        Game.Instance = new Game { player = player, mainContainer = main, persistent = SaveSystem.LoadPersistent(), started = true };
    }
}

public class Driller : MonoBehaviour { }

public class Player : Driller
{
    public readonly Dictionary<ResourceType, int> resources = new();
    public readonly Dictionary<BuildType, int> buildItems = new();

    public int CurrentCapacity() => resources.Values.Sum();
    public int GetResourceQuantity(ResourceType type) => resources.GetValueOrDefault(type);
    public int GetBuildQuantity(BuildType type) => buildItems.GetValueOrDefault(type);

    /// <summary>A negative quantity takes from the bag.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GiveResource(ResourceType resourceType, int quantity) =>
        resources[resourceType] = GetResourceQuantity(resourceType) + quantity;
}

public class Tile
{
    public int layer;
    public float health = 1f;
    public ResourceType ResourceType;
}

public class BlockManager : MonoBehaviour
{
    public static BlockManager Instance;
    public readonly Dictionary<Vector3Int, Tile> tiles = new();

    public Tile GetTile(Vector3Int position) => tiles.GetValueOrDefault(position);

    public Vector3Int PositionToCell(Vector3 position) => new((int)Math.Floor(position.x), (int)Math.Floor(position.y), 0);

    /// <summary>Damages the tile; a tile at 0 health is gone, and a player who broke it gets its resource.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ModifyTileDurability(Vector3Int position, float damage, Driller driller)
    {
        var tile = GetTile(position);
        if (tile == null) return false;
        tile.health -= damage;
        if (tile.health <= 0f)
        {
            tiles.Remove(position);
            driller?.TryCast<Player>()?.GiveResource(tile.ResourceType, 1);
        }
        return true;
    }
}

public class Build : MonoBehaviour
{
    public struct ResourceTypeQuantity
    {
        public ResourceType resourceType;
        public int quantity;
    }

    public BuildType BuildType;
    public Vector3Int Position;
    public int capacity = 50;
    public readonly Dictionary<ResourceType, int> storage = new();
    public ResourceTypeQuantity _primaryInputSlot;

    public bool IsFull() => storage.Values.Sum() >= capacity;
    public int GetResourceQuantity(ResourceType type) => storage.GetValueOrDefault(type);
}

public class MainContainer : Build { }

public class BuildManager : MonoBehaviour
{
    public static BuildManager Instance;
    public Il2CppSystem.Collections.Generic.List<Build> builds = new();

    /// <summary>Places one of the player's builds on a tile.</summary>
    public Build Place(Player player, BuildType type, Vector3Int position)
    {
        if (player.GetBuildQuantity(type) <= 0) return null;
        player.buildItems[type]--;
        var build = new Build { BuildType = type, Position = position };
        builds.Add(build);
        return build;
    }
}

public class UpgradeManager : MonoBehaviour
{
    public struct UpgradeData
    {
        public UpgradeType upgradeType;
        public float[] values;
        public int[] costs;
        public int availableTiers;
    }

    public struct UpgradeTier
    {
        public UpgradeType upgradeType;
        public int tier;
    }

    public static UpgradeManager Instance;

    public static Il2CppSystem.Collections.Generic.List<UpgradeData> Upgrades = new()
    {
        new UpgradeData { upgradeType = UpgradeType.PlayerDrillDamage, values = new[] { 1f, 1.5f, 2f }, costs = new[] { 0, 40, 90 }, availableTiers = 3 },
        new UpgradeData { upgradeType = UpgradeType.PlayerSatchelCapacity, values = new[] { 20f, 30f, 45f, 60f }, costs = new[] { 0, 50, 120, 250 }, availableTiers = 4 },
    };

    public readonly Dictionary<UpgradeType, int> tiers = new();

    public float GetValue(UpgradeType type)
    {
        foreach (var upgrade in Upgrades)
            if (upgrade.upgradeType == type) return upgrade.values[Math.Min(tiers.GetValueOrDefault(type), upgrade.values.Length - 1)];
        return 0f;
    }
}

public class RunXPManager : MonoBehaviour
{
    public const float XPPerLevel = 10f;
    public static RunXPManager Instance;
    public int _level = 1;
    public float _xp, _pendingXP;
    public int perksToChoose;
    public readonly List<int> perks = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddXP(float amount)
    {
        _pendingXP += amount;
        ApplyXP();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyXP()
    {
        _xp += _pendingXP;
        _pendingXP = 0f;
        for (; _xp >= XPPerLevel; _xp -= XPPerLevel) LevelUp();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LevelUp()
    {
        _level++;
        perksToChoose++;
    }

    /// <summary>The player picks one of the perks that the screen shown at a level up offers.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChoosePerk(int index)
    {
        perksToChoose = Math.Max(0, perksToChoose - 1);
        perks.Add(index);
    }
}

public class CraftMenu : MonoBehaviour
{
    public static Il2CppSystem.Collections.Generic.Dictionary<BuildType, Il2CppSystem.Collections.Generic.List<Build.ResourceTypeQuantity>> _craftingCosts = new()
    {
        [BuildType.Furnace] = new() { new Build.ResourceTypeQuantity { resourceType = ResourceType.Stone, quantity = 16 } },
        [BuildType.Container] = new()
        {
            new Build.ResourceTypeQuantity { resourceType = ResourceType.Stone, quantity = 8 },
            new Build.ResourceTypeQuantity { resourceType = ResourceType.IronIngot, quantity = 2 },
        },
    };

    /// <summary>The costs as the menu shows them.</summary>
    public readonly List<string> costItems = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Open() => RefreshCostItems();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshCostItems()
    {
        costItems.Clear();
        foreach (var (type, costs) in _craftingCosts)
            costItems.Add(type + ": " + string.Join(", ", costs.Select(c => $"{c.quantity} {c.resourceType}")));
    }

    /// <summary>Pays the build's costs from the player's bag and gives the player the build.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPurchase(BuildType type)
    {
        var player = Game.Instance?.player;
        if (player == null || !_craftingCosts.ContainsKey(type)) return false;
        var costs = _craftingCosts[type];
        if (costs.Any(c => player.GetResourceQuantity(c.resourceType) < c.quantity)) return false;
        foreach (var c in costs) player.GiveResource(c.resourceType, -c.quantity);
        player.buildItems[type] = player.GetBuildQuantity(type) + 1;
        return true;
    }
}

public class PersistentSaveData
{
    public int RunCount, Tier, DataPoints, CurrentQuotaTarget, CurrentQuotaProgress, CurrentQuotaAttemptCount;
    public bool IsComputerScene, HasPendingRunResults, HasCompletedDemo, ResumeAfterFirstCrash;
    public bool HasSeenFirstEncounter, HasSeenSecondEncounter, HasCraftedFirstBuild, HasOpenedBuildMenu;
    public Il2CppSystem.Collections.Generic.List<Build.ResourceTypeQuantity> MainContainerOutputStorage = new();
    public Il2CppSystem.Collections.Generic.List<UpgradeManager.UpgradeTier> UpgradeTiers = new();
}

public static class SaveSystem
{
    static readonly JsonSerializerOptions Json = new() { IncludeFields = true };
    static string _gameFileName, _persistentFileName;

    /// <summary>By default in Application.persistentDataPath; null puts the default back.</summary>
    public static string GameFileName
    {
        get => _gameFileName ?? Path.Combine(Application.persistentDataPath, "game.save");
        set => _gameFileName = value;
    }

    public static string PersistentFileName
    {
        get => _persistentFileName ?? Path.Combine(Application.persistentDataPath, "persistent.save");
        set => _persistentFileName = value;
    }

    public static PersistentSaveData LoadPersistent() =>
        File.Exists(PersistentFileName) ? JsonSerializer.Deserialize<PersistentSaveData>(File.ReadAllText(PersistentFileName), Json) : new PersistentSaveData();

    public static void SavePersistent(PersistentSaveData data) => File.WriteAllText(PersistentFileName, JsonSerializer.Serialize(data, Json));

    public static void DeleteGameFile() => File.Delete(GameFileName);
}

public class LightEmitter : MonoBehaviour
{
    public Component lightRenderer, smallLightRenderer, smallMask, bigMask, shadowMask, backgroundMask;
}

public class AudioManager : MonoBehaviour
{
    public enum MixerTarget { Master, Music, SFX }

    /// <summary>What was played, in order.</summary>
    public static readonly List<string> Played = new();

    public static void Play(string name, MixerTarget target, float volume, float pitch) => Played.Add(name);
}
