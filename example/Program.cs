// The host's part, which the game with BepInEx plays in a real install: on the stand-in in stubs/,
// it loads the plug-in as BepInEx does, starts the tutorial from the main menu as the suite's
// main-menu mod does, then plays the game's part as a player would.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Unity.IL2CPP;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

string folder = Path.GetFullPath(args.Length > 0 ? args[0] : "run");
Application.persistentDataPath = Directory.CreateDirectory(folder).FullName;
LocalizationSettings.SelectedLocale = Locale.CreateLocale("fr");

// 1. The saves that a player's game would have left.
if (!File.Exists(SaveSystem.PersistentFileName) && !File.Exists(SaveSystem.GameFileName))
{
    SaveSystem.SavePersistent(new PersistentSaveData { RunCount = 12, Tier = 3, DataPoints = 4200, CurrentQuotaTarget = 6000, HasCompletedDemo = true });
    File.WriteAllText(SaveSystem.GameFileName, "{\"run\":12,\"depth\":4}");
    File.WriteAllText(Path.Combine(folder, "evrivik_difficulty.json"), "{\"level\":\"Normal\"}");
    Console.WriteLine($"Saves of a player written in {folder}");
}

// 2. BepInEx loads the plug-in.
IL2CPPChainloader.Initialize(folder).LoadPlugins(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "AlviRex.dll")));

// 3. The main menu's mod starts the tutorial.
var start = (Action<MainMenuController>)AppDomain.CurrentDomain.GetData("evrivik.tutorial.start");
start(new MainMenuController());
if (Game.Instance == null) { Console.WriteLine("The tutorial did not start."); return 1; }

// 4. The game's part: the map, then the tutorial played through.
var game = Game.Instance;
var player = game.player;
var blocks = BlockManager.Instance;
int top = Const.MapHeight - 1, layerRows = Const.MapHeight / Const.LayersCount;
for (int y = top; y > top - 3 * layerRows; y--)
    for (int x = 0; x < Const.MapWidth; x++)
        blocks.tiles[new Vector3Int(x, y, 0)] = new Tile { layer = 1 + (top - y) / layerRows, health = 2f, ResourceType = ResourceType.Stone };
void Ore(ResourceType type, int x, int y, int count)
{
    for (int i = 0; i < count; i++) blocks.tiles[new Vector3Int(x + i, y, 0)].ResourceType = type;
}
Ore(ResourceType.IronOre, 4, top - 4, 6);
Ore(ResourceType.CopperOre, 28, top - 9, 6);
Ore(ResourceType.Coal, 12, top - 14, 4);
var deep = new Vector3Int(20, top - 2 * layerRows - 1, 0);

Read();
Screenshot("Start of the tutorial");
foreach (int x in Enumerable.Range(0, 18)) Dig(new Vector3Int(x, top, 0));
Read();
foreach (int x in Enumerable.Range(4, 5)) Dig(new Vector3Int(x, top - 4, 0));
Read();
foreach (int x in Enumerable.Range(28, 5)) Dig(new Vector3Int(x, top - 9, 0));
Read();
foreach (int x in Enumerable.Range(12, 3)) Dig(new Vector3Int(x, top - 14, 0));
Read();
Screenshot("Bag full of ore");
Dig(deep);
Screenshot("The deep tile");

player.transform.position = new Vector3(Game.ComputerPos.x + 0.5f, Game.ComputerPos.y + 0.5f, 0f);
Read();
var craft = new CraftMenu();
craft.Open();
Console.WriteLine("Craft menu: " + string.Join(" | ", craft.costItems));
craft.TryPurchase(BuildType.Furnace);
Read();
var furnace = BuildManager.Instance.Place(player, BuildType.Furnace, new Vector3Int(Game.ComputerPos.x - 2, Game.ComputerPos.y, 0));
Read();
Move(player, furnace, ResourceType.IronOre, 5);
Move(player, furnace, ResourceType.Coal, 1);
furnace._primaryInputSlot = new Build.ResourceTypeQuantity { resourceType = ResourceType.IronOre, quantity = 5 };
Read();
// The furnace smelts; the player takes the ingots, then deposits them in the main container.
furnace.storage[ResourceType.IronIngot] = 1;
furnace.storage[ResourceType.CopperIngot] = 1;
Move(furnace, player, ResourceType.IronIngot, 1);
Move(furnace, player, ResourceType.CopperIngot, 1);
Read();
Move(player, game.mainContainer, ResourceType.IronIngot, 1);
Move(player, game.mainContainer, ResourceType.CopperIngot, 1);
Read();
Screenshot("Last objective");
RunXPManager.Instance.AddXP(12f);
RunXPManager.Instance.ChoosePerk(0);
Read();

// 5. Back at the menu: the player's saves, and what the tutorial tells the other mods.
Console.WriteLine($"At the main menu: {Game.Instance == null}");
Console.WriteLine($"Saves in {folder}: " + string.Join(", ", Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n)));
Console.WriteLine($"evrivik.tutorial.done: {((Func<bool>)AppDomain.CurrentDomain.GetData("evrivik.tutorial.done"))()}");
return 0;

// Steps frames until Milo's box shows all its text (10 s at most), prints it and presses Continue.
void Read()
{
    for (int frame = 0; frame < 600; frame++)
    {
        Engine.Step();
        var labels = Engine.Screen.Where(d => d.Kind == "Label").ToList();
        if (!labels.Any(d => d.Text.Contains("<b>MILO</b>")) || !labels.Any(d => d.Text.Contains("Continuer"))) continue;
        var lines = labels.Where(d => d.Rect.height == 23f).Select(d => Plain(d.Text)).Distinct();
        Console.WriteLine("  MILO: " + string.Join(" ", lines));
        Engine.Step(keys: new[] { Key.Enter });
        return;
    }
}

// The player digs a tile until it breaks.
void Dig(Vector3Int cell)
{
    player.transform.position = new Vector3(cell.x + 0.5f, cell.y + 1.5f, 0f);
    for (int i = 0; i < 3 && blocks.ModifyTileDurability(cell, 1f, player); i++) Engine.Step();
}

static void Move(MonoBehaviour from, MonoBehaviour to, ResourceType type, int quantity)
{
    if (from is Player p) p.GiveResource(type, -quantity); else ((Build)from).storage[type] -= quantity;
    if (to is Player q) q.GiveResource(type, quantity); else ((Build)to).storage[type] = ((Build)to).GetResourceQuantity(type) + quantity;
}

static string Plain(string text) => Regex.Replace(text, "<[^>]+>", "");

static void Screenshot(string moment)
{
    Console.WriteLine($"--- Screen: {moment} ---");
    foreach (var line in Engine.Text.Split('\n').Select(Plain).Distinct()) Console.WriteLine("  | " + line);
}
