/*
 * Drives the tutorial end to end through Host. Starting it from the menu sets the player's saves
 * aside and begins a run on a fixed map, and then eleven objectives are met in order. Along the
 * way the tests check Milo's box, his journal, the depth and level rules, the bag warning and the
 * movable panel. Each way out tested here (completing, quitting, a crash, a refused start, a
 * repeated End) must put back the three player files that AtMenu wrote and turn the isolation off.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using LanteFen;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace AlviRex.Tests;

public class TutorialTests : IDisposable
{
    /// <summary>
    /// The player's saves wait here while the tutorial runs; a file at this path blocks the start.
    /// </summary>
    static readonly string Backup = Path.Combine(Host.Tutorial, "partie-du-joueur");

    public TutorialTests()
    {
        Host.AtMenu();
        // Instant text shows Milo's lines in full on their first frame, which most tests rely on.
        Milo.Speed.Value = TextSpeed.Instantane;
    }

    /// <summary>
    /// Returning to the menu again means no tutorial run outlives the test.
    /// </summary>
    public void Dispose() => Host.AtMenu();

    /// <summary>
    /// Compares against the files Host.AtMenu wrote; the isolation must be off once they are back.
    /// </summary>
    static void AssertPlayersSavesBack()
    {
        Assert.Equal("player run", File.ReadAllText(SaveSystem.GameFileName));
        Assert.Equal(7, SaveSystem.LoadPersistent().RunCount);
        Assert.Equal("player mod", File.ReadAllText(Path.Combine(Host.Saves, "evrivik_mod.json")));
        Assert.False(Isolation.Active);
    }

    [Fact]
    public void StartFromTheMenuSetsThePlayersSavesAsideAndStartsTheRun()
    {
        // Only the player's run, persistent save and mod file move aside; notes.txt stays, and a
        // fresh persistent save is written for the tutorial.
        var game = Host.Start();
        Assert.Equal(new[] { "evrivik_mod.json", "game.save", "persistent.save" }, Directory.GetFiles(Backup).Select(Path.GetFileName).OrderBy(n => n));
        Assert.Equal("player run", File.ReadAllText(Path.Combine(Backup, "game.save")));
        Assert.Equal(new[] { "notes.txt", "persistent.save" }, Directory.GetFiles(Host.Saves).Select(Path.GetFileName).OrderBy(n => n));
        var save = SaveSystem.LoadPersistent();
        // The tutorial's save is a first run at tier 1 with a 1000 quota, no data points and only
        // the first encounter seen.
        Assert.Equal((1, 1, 1000, 0, true, false), (save.RunCount, save.Tier, save.CurrentQuotaTarget, save.DataPoints, save.HasSeenFirstEncounter, save.HasSeenSecondEncounter));
        Assert.True(game.started);
        Assert.True(Rules.On);
    }

    [Fact]
    public void TheElevenObjectivesAreReachedInOrderEachWithMilosLine()
    {
        var game = Host.Start();
        var player = game.player;
        Build furnace = null;
        var steps = new Action[]
        {
            () =>
            {
                // Digs sixteen top tiles, more than the ten asked, and checks the counter after
                // three.
                for (int x = 0; x < 3; x++) Host.Dig(x, Host.Top);
                Engine.Step();
                Assert.NotNull(Host.Drawn("Break 10 blocks  (3 / 10)").Text);
                for (int x = 3; x < 16; x++) Host.Dig(x, Host.Top);
            },
            () => { for (int x = 0; x < 5; x++) Host.Dig(x, Host.Top - 4); },
            () => { for (int x = 0; x < 5; x++) Host.Dig(x, Host.Top - 12); },
            () => { for (int x = 0; x < 3; x++) Host.Dig(x, Host.Top - 15); },
            () => player.transform.position = new Vector3(Game.ComputerPos.x + 0.5f, Game.ComputerPos.y + 0.5f, 0f),
            () => Assert.True(new CraftMenu().TryPurchase(BuildType.Furnace)),
            () => furnace = BuildManager.Instance.Place(player, BuildType.Furnace, new Vector3Int(2, Host.Top + 1, 0)),
            () => furnace._primaryInputSlot.quantity = 2,
            () => { player.GiveResource(ResourceType.IronIngot, 1); player.GiveResource(ResourceType.CopperIngot, 1); },
            () => { game.mainContainer.storage[ResourceType.IronIngot] = 1; game.mainContainer.storage[ResourceType.CopperIngot] = 1; },
            () => { RunXPManager.Instance.AddXP(RunXPManager.XPPerLevel); RunXPManager.Instance.ChoosePerk(0); },
        };
        // Each objective must be current, show Milo's first wrapped line and its number, and let
        // Enter close the box. It must stay unreached until its step and one frame run. The steps
        // dig the ores placed by Host.Start, reach the computer, craft, place and fill a furnace,
        // move ingots and pick a perk.
        for (int i = 0; i < 11; i++)
        {
            var objective = Objectives.All[i];
            Assert.Same(objective, Objectives.Current);
            Assert.NotNull(Host.Drawn(Milo.Wrap(objective.MiloEn, 46)[0]).Text);
            Assert.NotNull(Host.Drawn($"{i + 1} / 11").Text);
            Host.Frames(1, Key.Enter);
            Assert.False(objective.Reached);
            steps[i]();
            Engine.Step();
            Assert.True(objective.Reached);
        }
        // Reaching the eleventh ends the run and leaves the game.
        Assert.Null(Game.Instance);
    }

    // The text that Milo's box shows: its line labels, less their shadows and the cursor.
    static string Shown() => string.Concat(Engine.Screen.Where(d => d.Kind == "Label" && d.Rect.height == 23f)
        .Where((d, i) => i % 2 == 1).Select(d => d.Text.TrimEnd('_')));

    [Fact]
    public void MiloRevealsByTextSpeedSpeaksEveryThreeLettersAndCloses()
    {
        Host.Start();
        const string text = "One two three four five six seven eight nine ten eleven twelve";
        string full = string.Concat(Milo.Wrap(text, 46));
        // After 0.5 s, Normal shows 20 letters and Rapide 45, so 40 and 90 a second; Instantane
        // shows everything.
        foreach (var (speed, letters) in new[] { (TextSpeed.Normal, 20), (TextSpeed.Rapide, 45), (TextSpeed.Instantane, full.Length) })
        {
            Milo.Speed.Value = speed;
            Milo.Say(text, text);
            Engine.Step(0.5f);
            Assert.Equal(full[..letters], Shown());
        }

        Milo.Speed.Value = TextSpeed.Normal;
        Milo.Say(text, text);
        AudioManager.Played.Clear();
        // Thirty 0.025 s frames at Normal reveal 30 letters, and one TALK per three letters gives
        // ten sounds.
        for (int i = 0; i < 30; i++) Engine.Step(0.025f);
        Assert.Equal(Enumerable.Repeat("TALK", 10), AudioManager.Played);

        // The rect is read at click time, after the first frame has drawn the button.
        Func<Rect> button = () => Host.Drawn("[1] ").Rect;
        foreach (var press in new Action[] { () => Host.Frames(1, Key.Enter), () => Host.Frames(1, Key.Digit1),
                     () => Engine.Step(events: Host.Mouse(EventType.MouseDown, Host.Center(button()))) })
        {
            Milo.Say(text, text);
            Engine.Step();
            // The first press finishes the text and shows Continue; the second closes the box.
            press();
            Assert.Equal(full, Shown());
            Assert.NotNull(Host.Drawn("[1] Continue").Text);
            press();
            Assert.Null(Host.Drawn("<b>MILO</b>").Text);
        }

        Milo.Speed.Value = TextSpeed.Instantane;
        Milo.Say(text, text);
        // Instant text stays open at 6.5 s and has closed on its own by 7.5 s.
        Engine.Step(6.5f);
        Assert.NotNull(Host.Drawn("<b>MILO</b>").Text);
        Engine.Step(1f);
        Assert.Null(Host.Drawn("<b>MILO</b>").Text);
    }

    [Fact]
    public void MilosJournalListsNewestFirstAndKeysWaitWhileTyping()
    {
        Host.Start();
        Milo.Say("first words", "first words");
        Milo.Say("second words", "second words");
        // J opens the log, and the newer line is drawn higher, at a smaller y.
        Host.Frames(1, Key.J);
        Assert.Equal("Window", Host.Drawn("Milo's log").Kind);
        Assert.True(Host.Drawn("second words").Rect.y < Host.Drawn("first words").Rect.y);
        Host.Frames(1, Key.J);
        Assert.Null(Host.Drawn("Milo's log").Text);

        var field = new EvrivikLayout();
        // A press inside the field's 200 × 100 rect focuses it, and while typing J does not open
        // the log; a press outside drops the focus.
        foreach (var at in new[] { new Vector2(10, 10), new Vector2(500, 500) })
        {
            Event.current = Host.Mouse(EventType.MouseDown, at);
            field.Begin(new Rect(0, 0, 200, 100), 77);
            field.TextField("", 10);
            if (at.x == 10)
            {
                Assert.True(EvrivikLayout.IsTyping);
                Host.Frames(1, Key.J);
                Assert.Null(Host.Drawn("Milo's log").Text);
            }
        }
        Assert.False(EvrivikLayout.IsTyping);
    }

    [Fact]
    public void RulesCapDepthAndLevelAndCountOnlyThePlayersOwnDigs()
    {
        var game = Host.Start();
        var blocks = BlockManager.Instance;
        // Top-25 is layer 3 (1 + 25/10), past the cap, so the dig is refused and the tile stays.
        var deep = new Vector3Int(0, Host.Top - 25, 0);
        Assert.False(blocks.ModifyTileDurability(deep, 5f, game.player));
        Assert.NotNull(blocks.GetTile(deep));
        Engine.Step();
        Assert.NotNull(Host.Drawn("The tutorial stops at the second layer").Text);
        // Top-19 is layer 2, which is still allowed.
        Assert.True(blocks.ModifyTileDurability(new Vector3Int(0, Host.Top - 19, 0), 5f, game.player));

        // Levels stop at Rules.MaxLevel however much XP comes.
        RunXPManager.Instance.AddXP(100f);
        Assert.Equal(Rules.MaxLevel, RunXPManager.Instance._level);

        // Only the player's own digs count: the dug ore counts once, while ore handed over and ore
        // a Driller digs do not.
        Host.Dig(0, Host.Top - 4);
        game.player.GiveResource(ResourceType.IronOre, 3);
        Assert.True(blocks.ModifyTileDurability(new Vector3Int(1, Host.Top - 4, 0), 5f, new Driller()));
        Assert.Equal(1, Progress.Count(ResourceType.IronOre));

        // Outside the tutorial the game digs and levels as usual.
        Host.AtMenu();
        // A plain new game digs layer 3 and reaches level 11 on the same XP.
        new MainMenuController().NewGame();
        BlockManager.Instance.tiles[deep] = new Tile { layer = 3 };
        Assert.True(BlockManager.Instance.ModifyTileDurability(deep, 5f, Game.Instance.player));
        RunXPManager.Instance.AddXP(100f);
        Assert.Equal(11, RunXPManager.Instance._level);
    }

    [Fact]
    public void AnOverloadedBagShowsItsLineAndPointsToTheNearestContainerThatIsNotFull()
    {
        var game = Host.Start();
        // Thirty stone against the limit of 20 overloads the bag.
        game.player.GiveResource(ResourceType.Stone, 30);
        var cell = BlockManager.Instance.PositionToCell(game.player.transform.position);
        // A zero-capacity container sits nearer, so the marker must pass over it to the next one.
        var full = new Build { BuildType = BuildType.Container, Position = new Vector3Int(cell.x + 1, cell.y, 0), capacity = 0 };
        var near = new Build { BuildType = BuildType.Container, Position = new Vector3Int(cell.x + 2, cell.y, 0) };
        BuildManager.Instance.builds.Add(full);
        BuildManager.Instance.builds.Add(near);
        Engine.Step();
        Assert.NotNull(Host.Drawn($"Bag overloaded: 30 / 20, slowed ×{2.5f:0.0}").Text);
        // The arrow sits over the container's centre, 12 left and 40 above, with y flipped to GUI
        // coordinates.
        var at = Camera.main.WorldToScreenPoint(new Vector3(near.Position.x + 0.5f, near.Position.y + 0.5f, 0f));
        Assert.Equal(new Vector2(at.x - 12f, Screen.height - at.y - 40f), Host.Drawn("▼").Rect.position);
    }

    [Fact]
    public void CompletingPutsThePlayersSavesBackAndGoesToTheMenu()
    {
        Host.Start();
        // Marking every objective reached is enough; one frame finishes the tutorial.
        foreach (var objective in Objectives.All) objective.Reached = true;
        Engine.Step();
        Assert.Null(Game.Instance);
        AssertPlayersSavesBack();
        Assert.True(Host.Done);
    }

    [Fact]
    public void QuittingMidwayOrACrashPutsThePlayersSavesBackUnfinished()
    {
        Host.Start();
        // Quitting with one frame left to run restores the saves, and the tutorial stays
        // unfinished.
        Game.Instance.ReturnToMainMenu();
        Engine.Step();
        AssertPlayersSavesBack();
        Assert.False(Host.Done);

        Host.Start();
        Game.Instance.ReturnToMainMenu();  // the game stops with the tutorial's files in place
        Assert.True(File.Exists(Path.Combine(Host.Tutorial, "en-cours.txt")));
        Isolation.RecoverAfterCrash();     // as the next load does first
        AssertPlayersSavesBack();
        Assert.False(Host.Done);
    }

    [Fact]
    public void MoveModeDragsThePanelSavesItAndARightClickPutsItBack()
    {
        Host.Start();
        Host.Frames(1, Key.F11);
        Assert.NotNull(Host.Drawn("Move mode").Text);
        var panel = Host.Drawn("<b>Tutorial</b>").Rect;
        var grab = new Vector2(panel.x + 10, panel.y + 10);
        // A press, a drag of (100, 50) and a release move the panel by that offset.
        Engine.Step(events: Host.Mouse(EventType.MouseDown, grab));
        Engine.Step(events: Host.Mouse(EventType.MouseDrag, grab + new Vector2(100, 50)));
        Engine.Step(events: Host.Mouse(EventType.MouseUp, grab + new Vector2(100, 50)));
        var moved = Host.Drawn("<b>Tutorial</b>").Rect;
        Assert.Equal((panel.x + 100, panel.y + 50), (moved.x, moved.y), (a, b) => Math.Abs(a.Item1 - b.Item1) + Math.Abs(a.Item2 - b.Item2) < 0.05f);
        // The position is saved as fractions of the screen size, in invariant culture, with up to
        // four decimals.
        Assert.Contains(string.Format(CultureInfo.InvariantCulture, "ObjectivesPanel = {0:0.####};{1:0.####}",
            (panel.x + 100) / Screen.width, (panel.y + 50) / Screen.height), Host.ConfigText);

        // A right click puts the panel back and clears the saved value.
        Engine.Step(events: Host.Mouse(EventType.MouseDown, grab + new Vector2(100, 50), 1));
        Engine.Step();
        Assert.Equal(panel.position, Host.Drawn("<b>Tutorial</b>").Rect.position);
        Assert.Contains("ObjectivesPanel = \n", Host.ConfigText);
        // Pressing F11 again leaves move mode.
        Host.Frames(1, Key.F11);
        Assert.Null(Host.Drawn("Move mode").Text);
    }

    [Fact]
    public void AStartRefusedByBeginLeavesThePlayersSavesInPlaceAndEndTwiceIsHarmless()
    {
        Host.AtMenu();
        Directory.CreateDirectory(Host.Tutorial);
        // A file where the backup folder goes makes Begin refuse, so no game starts and the saves
        // stay in place.
        File.WriteAllText(Backup, "in the way");
        Host.Launch();
        Assert.Null(Game.Instance);
        AssertPlayersSavesBack();

        Host.Start();
        // A second End, after the player's run file is rewritten, must leave it and the restored
        // saves as they are.
        Isolation.End(false);
        File.WriteAllText(SaveSystem.GameFileName, "player run");
        Isolation.End(false);
        AssertPlayersSavesBack();
    }

    [Fact]
    public void WrapCountsVisibleLettersOnly()
    {
        // Tags count as no letters, so nine visible letters fit width 9; a word longer than the
        // width keeps its own line unbroken.
        Assert.Equal(new[] { "<b>abcd</b> efgh", "ij" }, Milo.Wrap("<b>abcd</b> efgh ij", 9));
        Assert.Equal(new[] { "a", "longerthanwidth", "b" }, Milo.Wrap("a longerthanwidth b", 5));
    }

    [Fact]
    public void OreMarkersStayWithinTheAllowedLayersAndObjectivesClearOneACall()
    {
        var game = Host.Start();
        // Only two iron tiles remain: one on layer 1 and one on layer 3 (Top-21), just below the
        // player. The marker passes over the nearer layer-3 ore for the allowed one and aims at
        // its centre, Top-4 + 0.5.
        foreach (var tile in BlockManager.Instance.tiles.Values) tile.ResourceType = ResourceType.Stone;
        BlockManager.Instance.tiles[new Vector3Int(0, Host.Top - 4, 0)].ResourceType = ResourceType.IronOre;
        BlockManager.Instance.tiles[new Vector3Int(20, Host.Top - 21, 0)].ResourceType = ResourceType.IronOre;
        game.player.transform.position = new Vector3(20.5f, Host.Top - 19.5f, 0f);
        Objectives.Reset();
        Assert.Equal(new Vector3(0.5f, Host.Top - 3.5f, 0f), Objectives.All[1].Target());

        // Progress meets the first three objectives at once, yet each Update clears just one, so
        // after three calls the fourth is current.
        Progress.Blocks = 10;
        Progress.OnMined(ResourceType.IronOre, 5);
        Progress.OnMined(ResourceType.CopperOre, 5);
        for (int i = 0; i < 3; i++) Assert.Equal(new[] { Objectives.All[i] }, Objectives.Update());
        Assert.Same(Objectives.All[3], Objectives.Current);
    }
}
