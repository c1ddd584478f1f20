using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using LanteFen;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace AlviRex.Tests;

public class GuiTests : IDisposable
{
    public GuiTests() => Host.AtMenu();

    /// <summary>
    /// Restores themed drawing, which the themed and unthemed test leaves switched off.
    /// </summary>
    public void Dispose() => EvrivikGui.Themed = true;

    /// <summary>Lays out the content at the screen's top left for one event.</summary>
    static T Run<T>(Event e, Func<EvrivikLayout, T> content, int owner = 5)
    {
        // Set before Begin so the whole pass, layout included, sees this event.
        Event.current = e;
        var ui = new EvrivikLayout();
        ui.Begin(new Rect(0, 0, 300, 400), owner);
        T result = content(ui);
        ui.End();
        return result;
    }

    static Event Down(float x, float y) => Host.Mouse(EventType.MouseDown, new Vector2(x, y));
    static Event Key(KeyCode code, char character = '\0') => new() { type = EventType.KeyDown, keyCode = code, character = character };

    [Fact]
    public void AWindowLaysOutBelowItsTitleGrowsToFitAndTakesClicksInItsOwnCoordinates()
    {
        bool clicked = false;
        var window = new EvrivikWindow(11, new Rect(100, 100, 300, 80), () => "Title", ui =>
        {
            for (int i = 0; i < 6; i++) ui.Label("row " + i);
            clicked |= ui.Button("Go");
        });
        Event.current = new Event { type = EventType.Repaint };
        window.OnGUI();
        // Row 0 sits 10 below the title bar, so with the window at y 100 it is drawn at 100 +
        // TitleHeight + 10 in screen units.
        Assert.Equal(100 + EvrivikGui.TitleHeight + 10, Host.Drawn("row 0").Rect.y);
        window.OnGUI();
        // After the second pass the height fits seven rows, six labels and the button, each Row +
        // 4 tall, below the title and 10 of top space, plus 4.
        Assert.Equal(EvrivikGui.TitleHeight + 10 + 7 * (EvrivikGui.Row + 4) + 4, window.Rect.height);

        var go = Host.Drawn("Go").Rect;
        // The drawn rect is in screen units, so pressing 5 inside it checks that the window turns
        // the click into its own coordinates.
        Event.current = Down(go.x + 5, go.y + 5);
        window.OnGUI();
        Assert.True(clicked);
    }

    [Fact]
    public void ControlsAnswerTheMouseAndTheKeyboard()
    {
        Assert.True(Run(Down(10, 10), ui => ui.Button("b")));
        Assert.False(Run(Down(10, 40), ui => ui.Button("b")));
        Assert.True(Run(Down(10, 10), ui => ui.Toggle(false, "t")));
        // A click flips a toggle button, so one that was on comes back off.
        Assert.False(Run(Down(10, 10), ui => ui.ToggleButton(true, "t")));
        // x 150 falls in the middle third of the 300-wide row, index 1.
        Assert.Equal(1, Run(Down(150, 10), ui => ui.Toolbar(0, new[] { "a", "b", "c" })));
        // After a 100-wide Area the two buttons share the remaining 200, so x 250 lands on the
        // second.
        Assert.Equal(1, Run(Down(250, 10), ui => { ui.BeginHorizontal(); ui.Area(100, 26); int i = ui.Toolbar(0, new[] { "a", "b" }); ui.EndHorizontal(); return i; }));

        // x 150 is halfway across the 300-wide slider, giving 5 of 0 to 10.
        Assert.Equal(5f, Run(Down(150, 13), ui => ui.Slider(0f, 0f, 10f)));
        Assert.Equal(10f, Run(Host.Mouse(EventType.MouseDrag, new Vector2(900, 300)), ui => ui.Slider(5f, 0f, 10f)));
        Run(Host.Mouse(EventType.MouseUp, new Vector2(900, 300)), ui => ui.Slider(10f, 0f, 10f));
        // After the release, a drag back to x 0 leaves the value at 10: the slider follows the
        // mouse only while held.
        Assert.Equal(10f, Run(Host.Mouse(EventType.MouseDrag, new Vector2(0, 13)), ui => ui.Slider(10f, 0f, 10f)));

        // A press starts typing; with a limit of 3 the fourth character is dropped, Backspace
        // removes the last, and Return ends typing.
        string text = Run(Down(10, 10), ui => ui.TextField("", 3));
        Assert.True(EvrivikLayout.IsTyping);
        foreach (char c in "abcd") text = Run(Key(KeyCode.A, c), ui => ui.TextField(text, 3));
        Assert.Equal("abc", text);
        text = Run(Key(KeyCode.Backspace), ui => ui.TextField(text, 3));
        Assert.Equal("ab", text);
        Run(Key(KeyCode.Return), ui => ui.TextField(text, 3));
        Assert.False(EvrivikLayout.IsTyping);
    }

    [Fact]
    public void AScrollAreaClampsItsOffsetToItsContent()
    {
        Func<EvrivikLayout, int> list = ui =>
        {
            ui.BeginScroll(100, "list");
            for (int i = 0; i < 10; i++) ui.Label("item " + i);
            ui.EndScroll();
            return 0;
        };
        Run(new Event { type = EventType.Repaint }, list);
        Run(new Event { type = EventType.ScrollWheel, mousePosition = new Vector2(10, 10), delta = new Vector2(0, 100) }, list);
        // Cleared so only the rects of the next repaint remain.
        Engine.Screen.Clear();
        Run(new Event { type = EventType.Repaint }, list);
        // The wheel asks for 100 more, but the offset stops at the content height less the
        // 100-tall view, so item 0 sits at 100 - 10 × (Row + 4).
        Assert.Equal(100 - 10 * (EvrivikGui.Row + 4), Host.Drawn("item 0").Rect.y);
    }

    [Fact]
    public void ThemedAndUnthemedDrawingBothRun()
    {
        foreach (bool themed in new[] { true, false })
        {
            EvrivikGui.Themed = themed;
            Engine.Screen.Clear();
            var window = new EvrivikWindow(12, new Rect(0, 0, 400, 300), () => "Both", ui =>
            {
                ui.Header("Head", "hint");
                ui.BeginBox();
                ui.Toggle(true, "check");
                ui.ToggleButton(true, "on");
                ui.Slider(1f, 0f, 2f);
                ui.TextField("field", 9);
                ui.EndBox();
                EvrivikGui.DrawBar(ui.Area(-1, 10), 0.5f);
            });
            Event.current = new Event { type = EventType.Repaint };
            window.OnGUI();
            Assert.NotNull(Host.Drawn("check").Text);
            Assert.Null(Host.Drawn("Erreur").Text);
            Assert.NotNull(EvrivikGui.BoxStyle(12, TextAnchor.MiddleCenter));
        }
    }

    [Fact]
    public void MoveModeTogglesOncePerFrameFreesTheCursorAndDrawsOneBannerOnRepaint()
    {
        var style = new GUIStyle();
        Cursor.visible = false;
        Cursor.lockState = CursorLockMode.Locked;
        Host.Frames(1, UnityEngine.InputSystem.Key.F11);
        LayoutEdit.Update(UnityEngine.InputSystem.Key.F11);   // a second mod, same frame
        Assert.True(LayoutEdit.Active);
        Assert.Equal((true, CursorLockMode.None), (Cursor.visible, Cursor.lockState));
        LayoutEdit.DrawBanner(UnityEngine.InputSystem.Key.F11, style);   // a second mod, same frame
        Assert.Single(Engine.Screen, d => d.Text.Contains("Move mode"));
        // Forgets which frame last drew the banner, so it may draw again within this frame.
        AppDomain.CurrentDomain.SetData("evrivik.layout.bannerframe", null);
        Engine.Screen.Clear();
        Event.current = new Event { type = EventType.Layout };
        LayoutEdit.DrawBanner(UnityEngine.InputSystem.Key.F11, style);
        Assert.Empty(Engine.Screen);
        Event.current = new Event { type = EventType.Repaint };
        LayoutEdit.DrawBanner(UnityEngine.InputSystem.Key.F11, style);
        Assert.Single(Engine.Screen);

        Host.Frames(1, UnityEngine.InputSystem.Key.F11);
        Assert.False(LayoutEdit.Active);
        // Leaving move mode restores the hidden, locked cursor found on entry.
        Assert.Equal((false, CursorLockMode.Locked), (Cursor.visible, Cursor.lockState));
    }

    [Fact]
    public void AMovableBoxReadsItsPlaceClampsADragToTheScreenAndSavesOnRelease()
    {
        var config = new ConfigFile(Path.Combine(Host.Root, "box.cfg"), false);
        var box = new MovableBox(config, "Test", "Box");
        var home = new Rect(10, 20, 200, 100);
        config.Bind("Test", "Box", "", "").Value = "0.5;0.25";
        // The stored place is fractions of the screen: 0.5 × 1920 = 960 and 0.25 × 1080 = 270,
        // with the size kept from home.
        Assert.Equal(new Rect(960, 270, 200, 100), box.Place(home));
        config.Bind("Test", "Box", "", "").Value = "0.99;x";
        // A value that does not parse falls back to home.
        Assert.Equal(home, box.Place(home));

        Host.Frames(1, UnityEngine.InputSystem.Key.F11);
        // Move mode is on and the press at 20, 30 lies inside home, grabbing the box.
        Event.current = Down(20, 30);
        box.Edit(home);
        Event.current = Host.Mouse(EventType.MouseDrag, new Vector2(5000, -50));
        var dragged = box.Edit(home);
        // The drag toward 5000, -50 is clamped on screen: x 1920 - 200 = 1720, y 0.
        Assert.Equal(new Rect(Screen.width - 200, 0, 200, 100), dragged);
        Event.current = Host.Mouse(EventType.MouseUp, new Vector2(5000, -50));
        box.Edit(dragged);
        // On release the place is saved as fractions: 1720 / 1920 = 0.8958 to four places, and 0.
        Assert.Contains("Box = 0.8958;0", File.ReadAllText(config.ConfigFilePath));
        Host.Frames(1, UnityEngine.InputSystem.Key.F11);
    }
}
