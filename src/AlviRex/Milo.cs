/*
 * Shows Milo's lines in a dialogue box drawn above the player with immediate-mode GUI, reveals the
 * text a fraction of a letter at a time, and keeps every line in a scrollable journal. Say stores
 * the line, wraps it and resets the reveal counters. Update advances the reveal by the frame's
 * unscaled time, plays a voice tick, handles the continue and journal keys, and closes the box
 * after a reading delay. OnGUI draws the journal window and then the box from the same static
 * state. Bind must run before Say or Update, because both read the config entries.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using LanteFen;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AlviRex;

/// <summary>Vitesse du texte de Milo.</summary>
internal enum TextSpeed { Normal, Rapide, Instantane }

/// <summary>
/// MILO : la boîte de dialogue. Un bloc centré au-dessus du joueur, les lettres
/// qui défilent une par une, un son toutes les 3 lettres, et la voix "TALK" d'AudioManager.
/// </summary>
internal static class Milo
{
    /// <summary>
    /// Pixel sizes for the box. OnGUI adds Pad, TitleHeight, one LineHeight per wrapped line, a 12
    /// px gap, ButtonsHeight and Pad again, so only the number of wrapped lines changes the height.
    /// </summary>
    private const float Width = 520f;
    private const float Pad = 22f;
    private const float LineHeight = 23f;
    private const float TitleHeight = 30f;
    private const float ButtonsHeight = 40f;
    /// <summary>
    /// Maximum visible characters per wrapped line. Wrap does not count rich-text tags toward it.
    /// </summary>
    private const int CharsPerLine = 46;

    // ===== CONFIG (bind dans Plugin.Load) =====
    internal static ConfigEntry<TextSpeed> Speed = null!;
    internal static ConfigEntry<Key> ContinueKey = null!;
    internal static ConfigEntry<Key> JournalKey = null!;

    /// <summary>
    /// One spoken line in both languages, plus an optional label shown at the top right. Text asks
    /// Lang.Pick to choose between Fr and En.
    /// </summary>
    private class Line { public string Fr = ""; public string En = ""; public string? Label; public string Text => Lang.Pick(Fr, En); }

    /// <summary>
    /// Line on screen, or null when the box is closed. The reveal fields below all describe this
    /// line.
    /// </summary>
    private static Line? _line;
    private static string[] _wrapped = Array.Empty<string>();
    /// <summary>
    /// Sum of the wrapped line lengths. Spaces dropped at line breaks are not counted as letters to
    /// reveal.
    /// </summary>
    private static int _total;
    /// <summary>
    /// Letters revealed so far, kept fractional so that slow reveals still accumulate. At 40
    /// letters per second and a 1/60 s frame it grows by about 0.67 each frame.
    /// </summary>
    private static float _shown;
    /// <summary>
    /// Last value of the revealed count divided by 3 that triggered a voice tick.
    /// </summary>
    private static int _lastSound;
    /// <summary>
    /// Unscaled time when the whole text became visible, or -1 while it is still being revealed.
    /// </summary>
    private static float _fullAt = -1f;

    /// <summary>
    /// Unpacks 0xRRGGBB into a Color. For 0xFF8000, red is 255/255 = 1, green is 128/255 ≈ 0.50 and
    /// blue is 0.
    /// </summary>
    private static Color Hex(int rgb) => new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f);
    // Palette de la boîte
    private static readonly Color Bg = Hex(0x681A3E), Dark = Hex(0x42131D), Cream = Hex(0xF9F4F0);
    private static readonly Color Rose = Hex(0xC04462), Light = Hex(0xE5DBDF), Pink = Hex(0xFF8FC2);
    private static readonly Color Plum = Hex(0x291F28), Mauve = Hex(0x8F6A78), Dust = Hex(0xC7776E), Grey = Hex(0xD0C6C1);

    /// <summary>
    /// Rich-text entries for each Say since the last Reset, oldest first. The journal draws them
    /// from the end.
    /// </summary>
    private static readonly List<string> Journal = new();

    public static void Bind(ConfigFile config)
    {
        // Key.None for either key disables that key in Update.
        Speed = config.Bind("Milo", "TextSpeed", TextSpeed.Normal,
            "Vitesse du texte de Milo : Normal, Rapide, Instantane.");
        ContinueKey = config.Bind("Milo", "ContinueKey", Key.Enter,
            "Afficher tout le texte, puis continuer.");
        JournalKey = config.Bind("Milo", "JournalKey", Key.J,
            "Journal de tout ce que Milo a dit.");
    }

    public static void Reset()
    {
        _line = null;
        Journal.Clear();
        // CloseJournal returns early when the journal is shut, so the saved cursor state is
        // restored only if the journal had been opened.
        CloseJournal();
    }

    public static bool Speaking => _line != null;
    /// <summary>La boîte est ouverte et le texte défile encore, ou vient de finir (moins de 3 s).</summary>
    public static bool Busy => _line != null && (_shown < _total || Time.unscaledTime - _fullAt < 3f);

    /// <summary>Milo dit quelque chose. Remplace ce qui est déjà affiché.</summary>
    public static void Say(string fr, string en, string? label = null)
    {
        // Replaces any line still on screen, and Start restarts the reveal from zero.
        _line = new Line { Fr = fr, En = en, Label = label };
        Start();
        // The journal keeps the text in the language chosen at the moment of the call, prefixed by
        // the name in the Rose colour.
        Journal.Add($"<color=#{ToHex(Rose)}><b>Milo</b></color>  {_line.Text}");
    }

    /// <summary>
    /// Each channel becomes two hex digits of its 0–255 value: 1.0 gives FF, and 0.5 gives 127.5,
    /// which rounds to 128, or 80.
    /// </summary>
    private static string ToHex(Color c) => $"{Mathf.RoundToInt(c.r * 255):X2}{Mathf.RoundToInt(c.g * 255):X2}{Mathf.RoundToInt(c.b * 255):X2}";

    private static void Start()
    {
        // The reveal length is counted from the same wrapped lines that OnGUI draws, so the two
        // stay in step.
        _wrapped = Wrap(_line!.Text, CharsPerLine);
        _total = 0;
        foreach (var l in _wrapped) _total += l.Length;
        // Instantane shows everything at once and stamps _fullAt now, which starts the reading
        // timer. Other speeds start from zero with _fullAt at -1. Empty text wraps to no lines, so
        // _total is 0 and the line counts as fully shown at once.
        _shown = Speed.Value == TextSpeed.Instantane ? _total : 0;
        _fullAt = _shown >= _total ? Time.unscaledTime : -1f;
        _lastSound = 0;
    }

    /// <summary>Tout afficher d'un coup, puis la boîte reste le temps de lire.</summary>
    private static void Finish()
    {
        _shown = _total;
        // Starts the reading timer from the moment the rest of the text appears.
        if (_fullAt < 0f) _fullAt = Time.unscaledTime;
    }

    private static void Dismiss() => _line = null;

    public static void Update()
    {
        // Keyboard.current is null when there is no keyboard. Keys are also ignored while an
        // EvrivikLayout text field has focus, so typing in that field neither toggles the journal
        // nor skips Milo.
        var kb = Keyboard.current;
        if (kb != null && !LanteFen.EvrivikLayout.IsTyping)
        {
            if (JournalKey.Value != Key.None && kb[JournalKey.Value].wasPressedThisFrame)
            {
                if (_journalOpen) CloseJournal(); else OpenJournal();
            }
            // La touche Continuer ou 1 passent Milo.
            if (_line != null && (
                   (ContinueKey.Value != Key.None && kb[ContinueKey.Value].wasPressedThisFrame)
                   || kb.digit1Key.wasPressedThisFrame))
            {
                // The first press reveals the rest of the text, and the next press closes the box.
                if (_shown < _total) Finish(); else Dismiss();
            }
        }
        if (_line == null) return;
        if (_shown < _total)
        {
            // Rapide reveals 90 letters per second, and any other setting reveals 40.
            float cps = Speed.Value == TextSpeed.Rapide ? 90f : 40f;
            _shown = Mathf.Min(_total, _shown + cps * Time.unscaledDeltaTime);
            // At most one tick plays per frame, even if several letters appear. Going from 5.8 to
            // 6.4 gives (int)6.4/3 = 2, which is greater than 1, so one sound plays and _lastSound
            // becomes 2.
            if ((int)_shown / 3 > _lastSound)             // un tick toutes les 3 lettres
            {
                _lastSound = (int)_shown / 3;
                Safe.Run("Voix de Milo", () => AudioManager.Play("TALK", AudioManager.MixerTarget.SFX, 0.12f, 1.35f));
            }
            // Reaching the end starts the reading timer that Busy and the auto-close below rely
            // on.
            if (_shown >= _total) _fullAt = Time.unscaledTime;
        }
        else if (_fullAt > 0f && Time.unscaledTime - _fullAt > Mathf.Max(7f, _total * 0.07f))
        {
            // The box closes after max(7, 0.07 × letters) seconds: 50 letters stay 7 s and 200
            // letters stay 14 s.
            Dismiss();  // on lit, on ne précipite pas
        }
    }

    /// <summary>
    /// Styles are keyed by kind, size, colour and anchor, so repaints reuse them instead of
    /// building new ones.
    /// </summary>
    private static readonly Dictionary<string, GUIStyle> Styles = new();

    private static GUIStyle Solid(Color color)
    {
        var key = "s" + color;
        // A cached style is rebuilt when its texture is gone, since a destroyed Unity texture
        // compares equal to null.
        if (Styles.TryGetValue(key, out var cached) && cached.normal.background != null) return cached;
        // DontSave : pas de texture fantôme qui traîne dans la scène.
        var tex = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        // One pixel of the colour, which GUI.Box stretches to fill any rectangle.
        tex.SetPixels(new[] { color }); tex.Apply(false);
        var s = new GUIStyle { border = new RectOffset(), padding = new RectOffset() };
        s.normal.background = tex;
        return Styles[key] = s;
    }

    private static GUIStyle Text(int size, Color color, TextAnchor anchor = TextAnchor.UpperLeft)
    {
        var key = $"t{size}{color}{anchor}";
        if (Styles.TryGetValue(key, out var cached)) return cached;
        // The OS font is requested only once. If that fails, styles keep the default font and the
        // failure is only logged.
        if (!_fontTried)
        {
            _fontTried = true;
            try { _font = Font.CreateDynamicFontFromOSFont("Consolas", 16); }
            catch (Exception e) { Plugin.Logger.LogInfo($"Police Consolas indisponible ({e.Message}) : police par défaut"); }
        }
        var s = new GUIStyle { fontSize = size, richText = true, alignment = anchor, wordWrap = false };
        if (_font != null) s.font = _font;
        s.normal.textColor = color;
        return Styles[key] = s;
    }

    private static Font? _font;
    private static bool _fontTried;

    /// <summary>Cadre plein de l'épaisseur donnée.</summary>
    private static void Frame(Rect r, Color color, int thickness = 2)
    {
        // Draws four strips of the given thickness along the top, bottom, left and right edges.
        // They overlap at the corners and leave the middle untouched.
        var s = Solid(color);
        GUI.Box(new Rect(r.x, r.y, r.width, thickness), GUIContent.none, s);
        GUI.Box(new Rect(r.x, r.y + r.height - thickness, r.width, thickness), GUIContent.none, s);
        GUI.Box(new Rect(r.x, r.y, thickness, r.height), GUIContent.none, s);
        GUI.Box(new Rect(r.x + r.width - thickness, r.y, thickness, r.height), GUIContent.none, s);
    }

    /// <summary>Texte avec une petite ombre foncée dessous (lecture sur n'importe quel fond)</summary>
    private static void Shadowed(Rect r, string text, GUIStyle front, GUIStyle shadow)
    {
        // The shadow is drawn first, 2 px down and to the right, so the front text lands on top of
        // it.
        GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), text, shadow);
        GUI.Label(r, text, front);
    }

    public static void OnGUI()
    {
        // Drawn before the early return, so the journal stays visible when there is no line,
        // player or camera.
        DrawJournal();
        var game = Game.Instance;
        var cam = Camera.main;
        if (_line == null || game == null || game.player == null || cam == null) return;

        // With 3 wrapped lines: 22 + 30 + 69 + 12 + 40 + 22 = 195 px.
        float height = Pad + TitleHeight + _wrapped.Length * LineHeight + 12f + ButtonsHeight + Pad;

        // Au-dessus du joueur ; WorldToScreenPoint part du bas-gauche, OnGUI du haut-gauche.
        Vector3 head = cam.WorldToScreenPoint(game.player.transform.position + Vector3.up * 1.1f);
        // A point behind the camera has z ≤ 0 and gives a meaningless position, so the box falls
        // back to the screen centre.
        float px = head.z > 0 ? head.x : Screen.width / 2f;
        float py = head.z > 0 ? Screen.height - head.y : Screen.height / 2f;
        // Going back half of Width centres the box over the head, while keeping it 12 px inside
        // the screen.
        float x = Mathf.Clamp(px - Width / 2f, 12f, Screen.width - Width - 12f);
        // The box bottom sits Pad above the head and stays at least 12 px from the top. It keeps
        // Pad + 12 = 34 px free below, more than the 24 px the arrow takes.
        float y = Mathf.Clamp(py - Pad - height, 12f, Screen.height - height - Pad - 12f);
        var r = new Rect(x, y, Width, height);

        // Ombre posée décalée
        GUI.Box(new Rect(r.x + 8, r.y + 10, r.width, r.height), GUIContent.none, Solid(new Color(0f, 0f, 0f, 0.7f)));
        // Panneau
        GUI.Box(r, GUIContent.none, Solid(Bg));
        // Three nested frames 5 px apart: a 3 px outer border and two 2 px inner lines.
        Frame(r, Dark, 3);
        Frame(new Rect(r.x + 5, r.y + 5, r.width - 10, r.height - 10), Light, 2);
        Frame(new Rect(r.x + 10, r.y + 10, r.width - 20, r.height - 20), Rose, 2);
        // Rivets en relief aux 4 coins
        foreach (var c in new[] { new Vector2(r.x, r.y), new Vector2(r.x + r.width - 20, r.y),
            new Vector2(r.x, r.y + r.height - 20), new Vector2(r.x + r.width - 20, r.y + r.height - 20) })
        {
            // Each corner gets a 20 px square laid over the box corner, with a 10 px square
            // centred inside it.
            var rv = new Rect(c.x, c.y, 20, 20);
            GUI.Box(rv, GUIContent.none, Solid(Dark));
            Frame(rv, Grey, 2);
            GUI.Box(new Rect(rv.x + 5, rv.y + 5, 10, 10), GUIContent.none, Solid(Dust));
            Frame(new Rect(rv.x + 5, rv.y + 5, 10, 10), Rose, 2);
        }
        // Petite flèche en bas, pointe vers le joueur
        float arrowX = Mathf.Clamp(px, r.x + 30f, r.x + r.width - 30f);
        // Six 4 px strips whose half-width shrinks by 3 px each time: 18, 15, 12, 9, 6, 3. Each
        // dark strip is 2 px wider on both sides than the fill drawn over it. The last strip gets
        // no fill, so the tip is solid dark, and the arrow is kept 30 px inside the box edges.
        for (int i = 0; i < 6; i++)
        {
            float half = 18 - i * 3;
            GUI.Box(new Rect(arrowX - half - 2f, r.y + r.height + i * 4 - 1f, half * 2f + 4f, 4f), GUIContent.none, Solid(Dark));
            if (half > 3) GUI.Box(new Rect(arrowX - half + 2f, r.y + r.height + i * 4 - 3f, half * 2f - 4f, 4f), GUIContent.none, Solid(Bg));
        }

        // The text area starts Pad in from the left and is Width − 44 wide, leaving Pad on each
        // side.
        float tx = r.x + Pad, tw = Width - 44f, ty = r.y + Pad - 4f;
        Shadowed(new Rect(tx, ty, 200f, TitleHeight), "<b>MILO</b>", Text(18, Pink), Text(18, Dark));
        // The optional label shares the title row, right-aligned in a smaller font.
        if (_line.Label != null)
            GUI.Label(new Rect(tx, ty + 4f, tw, TitleHeight), _line.Label, Text(11, Grey, TextAnchor.UpperRight));
        GUI.Box(new Rect(tx, ty + TitleHeight - 4f, tw, 2f), GUIContent.none, Solid(Rose));

        // Le texte, lettre par lettre
        int left = (int)_shown;
        float ly = ty + TitleHeight + 6f;
        bool more = _shown < _total;
        for (int i = 0; i < _wrapped.Length; i++)
        {
            string l = _wrapped[i];
            // Each line shows as many of the remaining revealed letters as it holds. Math.Max
            // stops Substring from getting a negative length on lines not yet reached, which show
            // as empty.
            string visible = left >= l.Length ? l : l.Substring(0, Math.Max(0, left));
            left -= l.Length;
            // The cursor goes on the line where the count runs out. A 10-letter line entered with
            // 4 letters left ends at -6, which is inside (-11, 0); the next line ends lower and
            // fails the test. The cursor blinks on for a quarter second in each half second.
            if (more && left < 0 && left > -l.Length - 1 && (Mathf.Repeat(Time.unscaledTime * 2f, 1f) < 0.5f))
                visible += "_";  // curseur clignotant sur la ligne en cours
            Shadowed(new Rect(tx, ly, tw, LineHeight), visible, Text(16, Cream), Text(16, Dark));
            ly += LineHeight;
        }

        // Bouton
        const int BtnW = 150, BtnH = 28;
        // For a 195 px box, the button row starts 143 px below the top, with a separator 8 px
        // above it.
        float by = r.y + r.height - Pad - ButtonsHeight + 10f;
        GUI.Box(new Rect(tx, by - 8f, tw, 2f), GUIContent.none, Solid(Rose));
        string label = more ? Lang.Pick("Tout afficher", "Show all") : Lang.Pick("Continuer", "Continue");
        // The [1] prefix matches the digit 1 key handled in Update, and a click does what that key
        // does.
        if (Button(new Rect(tx, by, BtnW, BtnH), $"[1] {label}", primary: true))
        {
            if (more) Finish(); else Dismiss();
        }
        // Shows the configured journal key at the right end of the button row.
        GUI.Label(new Rect(tx, by, tw, BtnH), $"{JournalKey.Value} : {Lang.Pick("journal", "log")}",
            Text(11, Grey, TextAnchor.MiddleRight));
    }

    /// <summary>Bouton 8-bit : relief, couleur du jeu. Vrai quand cliqué (souris).</summary>
    private static bool Button(Rect r, string label, bool primary)
    {
        GUI.Box(new Rect(r.x + 2, r.y + 2, r.width, r.height), GUIContent.none, Solid(Dark));
        GUI.Box(r, GUIContent.none, Solid(primary ? Rose : Plum));
        Frame(r, primary ? Hex(0xF1ACD0) : Mauve, 2);
        GUI.Label(r, label, Text(12, Cream, TextAnchor.MiddleCenter));
        Event e = Event.current;
        // Only a mouse press inside the rectangle counts. The event is then passed to
        // EvrivikGui.Use so that controls drawn afterwards do not react to the same press.
        if (e != null && e.type == EventType.MouseDown && LanteFen.EvrivikGui.Contains(r, e.mousePosition))
        {
            LanteFen.EvrivikGui.Use(e);
            return true;
        }
        return false;
    }

    // ===== Journal de Milo : tout ce qu'il a dit, relu sans gêner le jeu (il se dessine quand tu le demandes) =====
    private static LanteFen.EvrivikWindow? _journalWindow;
    /// <summary>
    /// Cursor visibility and lock state saved by OpenJournal and put back by CloseJournal.
    /// </summary>
    private static bool _journalOpen, _previousCursor;
    private static CursorLockMode _previousLock;

    private static void OpenJournal()
    {
        _journalOpen = true;
        _previousCursor = Cursor.visible;
        _previousLock = Cursor.lockState;
        // Frees the cursor so the journal window can be used with the mouse.
        Cursor.visible = true;
        Cursor.lockState = CursorLockMode.None;
    }

    private static void CloseJournal()
    {
        if (!_journalOpen) return;
        _journalOpen = false;
        Cursor.visible = _previousCursor;
        Cursor.lockState = _previousLock;
    }

    private static void DrawJournal()
    {
        if (!_journalOpen) return;
        // The window is built on the first opening and kept for later ones.
        if (_journalWindow == null)
        {
            _journalWindow = new LanteFen.EvrivikWindow(
                378947,                                 // id de fenêtre unique
                new Rect((Screen.width - 620f) / 2f, 60f, 620f, 460f),
                () => Lang.Pick("Journal de Milo", "Milo's log")
                    + $"  <color=#{EvrivikGui.MutedHex}><size=12>[{JournalKey.Value}]</size></color>",
                ui =>
                {
                    // The scroll area fills the rest of the window. Its fixed id keeps the scroll
                    // position from frame to frame.
                    ui.BeginScroll(450 - ui.Bottom, "milo.journal");
                    if (Journal.Count == 0)
                        ui.Label($"<color=#{EvrivikGui.MutedHex}>{Lang.Pick("Milo n'a encore rien dit.", "Milo hasn't said anything yet.")}</color>", -1);
                    // Newest entries come first. Each is wrapped at 70 visible characters and
                    // joined with newlines, so Label gives it a multi-line height.
                    for (int i = Journal.Count - 1; i >= 0; i--)
                        ui.Label(string.Join("\n", Wrap(Journal[i], 70)), -1);
                    ui.EndScroll();
                },
                false);
        }
        _journalWindow.OnGUI();
    }

    /// <summary>Coupe en lignes en ignorant les balises de mise en forme, qui ne prennent pas de place</summary>
    public static string[] Wrap(string text, int width)
    {
        var lines = new List<string>(); var cur = ""; int curLen = 0;
        foreach (var word in text.Split(' '))
        {
            // Tags are stripped before measuring, so <b>word</b> counts as 4 letters.
            int wl = System.Text.RegularExpressions.Regex.Replace(word, "<[^>]+>", "").Length;
            // A new line starts when the word plus a space would pass the width. At width 10,
            // "hello big" is 9 letters, and adding "world" would make 15, so "world" moves down. A
            // word longer than the width on an empty line is kept whole.
            if (curLen + wl + 1 > width && cur.Length > 0) { lines.Add(cur); cur = word; curLen = wl; }
            else { cur = cur.Length == 0 ? word : cur + " " + word; curLen += wl + (curLen > 0 ? 1 : 0); }
        }
        // Empty text yields no lines at all.
        if (cur.Length > 0) lines.Add(cur);
        return lines.ToArray();
    }
}
