using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LanteFen;

/// <summary>
/// Layout automatique pour les fenêtres. On déclare ce qu'il y a à dessiner, dans l'ordre,
/// et la classe place tout : une colonne par défaut, ou une rangée avec <see cref="BeginHorizontal"/>.
/// Tout vit dans les coordonnées locales de la fenêtre (0,0 = coin haut gauche, sous la barre de titre).
/// </summary>
internal class EvrivikLayout
{
    /// <summary>
    /// Spacing added after every cell, row and column. It is also added after the last one, so
    /// measured heights include one trailing gap.
    /// </summary>
    private const float Gap = 4f;

    /// <summary>Cadres parents mis de côté par les rangées, colonnes, boîtes et zones à défilement ouvertes.</summary>
    private readonly Stack<Frame> _frames = new();

    /// <summary>
    /// In column mode this is where the next cell will go. Inside an open row it is the row's top,
    /// because cells in a row do not move Y.
    /// </summary>
    public float Bottom => _f.Y;

    private struct Frame
    {
        public float X, Y, Width;
        public bool Horizontal;
        public float RowX;
        public float RowHeight;
    }
    private readonly Stack<float> _columnTops = new();

    /// <summary>Dernière hauteur des boîtes ouvertes avec BeginBox, par clé.</summary>
    private static readonly Dictionary<string, float> BoxHeights = new();
    private readonly Stack<(string key, float top)> _boxKeys = new();

    /// <summary>Fenêtres défilantes ouvertes avec BeginScroll.</summary>
    private readonly Stack<(string key, float height)> _scrollKeys = new();
    private static readonly Dictionary<string, float> ScrollOffsets = new();
    private static readonly Dictionary<string, float> ContentHeights = new();

    private Frame _f;
    private int _owner;
    private int _counter;

    public void Begin(Rect area, int owner = 0)
    {
        _frames.Clear();
        _owner = owner;
        _counter = 0;
        _f = new Frame { X = area.x, Y = area.y, Width = area.width };
    }

    /// <summary>Termine le layout (ferme une rangée ouverte si besoin).</summary>
    public void End()
    {
        if (_f.Horizontal) EndHorizontal();
    }

    /// <summary>
    /// Keys depend only on the order of calls. A control added earlier in the frame shifts the keys
    /// of every later box, slider, field and scroll area, so their stored height, drag or focus
    /// moves to another control.
    /// </summary>
    private string NextKey() => _owner + ":" + (_counter++);

    /// <summary>
    /// Réserve la prochaine case : largeur <c>width</c> (laisser négatif pour tout le reste),
    /// hauteur <c>height</c>. En mode rangée on avance horizontalement, sinon verticalement.
    /// </summary>
    private Rect Next(float width, float height)
    {
        if (_f.Horizontal)
        {
            // A negative width takes the rest of the row. For example, Width 300 with 120 already
            // used gives 180.
            float w = width < 0 ? _f.Width - (_f.RowX - _f.X) : width;
            var rect = new Rect(_f.RowX, _f.Y, w, height);
            _f.RowX += w + Gap;
            _f.RowHeight = Math.Max(_f.RowHeight, height);
            return rect;
        }
        else
        {
            var rect = new Rect(_f.X, _f.Y, width < 0 ? _f.Width : width, height);
            _f.Y += height + Gap;
            return rect;
        }
    }

    public void Space(float height = 8f)
    {
        // Inside a row, the amount is applied horizontally even though the parameter is named
        // height.
        if (_f.Horizontal) _f.RowX += height;
        else _f.Y += height;
    }

    /// <summary>Tout ce qui suit se place sur la même rangée. S'achève par <see cref="EndHorizontal"/>.</summary>
    public void BeginHorizontal()
    {
        // Frame is a struct, so the pushed copy keeps the parent's cursor unchanged until
        // EndHorizontal.
        _frames.Push(_f);
        _f.Horizontal = true;
        _f.RowX = _f.X;
        _f.RowHeight = 0f;
    }
    public void EndHorizontal()
    {
        float h = _f.RowHeight;
        // Restoring the parent discards the row's horizontal progress. Only Y advances, by the
        // tallest cell plus Gap.
        _f = _frames.Pop();
        _f.Y += h + Gap;
    }

    /// <summary>
    /// Crée une colonne (largeur <c>width</c>, -1 = le reste) dans la rangée courante (BeginColumn …
    /// EndColumn). Utile pour mettre deux listes côte à côte dans une même rangée.
    /// </summary>
    public void BeginColumn(float width = -1f)
    {
        // The width is taken from the row's remaining space before the row frame is pushed and
        // replaced.
        float w = width < 0 ? _f.Width - (_f.RowX - _f.X) : width;
        _frames.Push(_f);
        _columnTops.Push(_f.Y);
        _f = new Frame { X = _f.RowX, Y = _f.Y, Width = w };
    }
    public void EndColumn()
    {
        // This includes the Gap after the column's last cell.
        float h = _f.Y - _columnTops.Pop();   // hauteur réellement utilisée par la colonne
        float w = _f.Width;
        _f = _frames.Pop();                   // on reprend la rangée parente…
        _f.RowX += w + Gap;                   // …et la colonne suivante s'installe à côté
        _f.RowHeight = Math.Max(_f.RowHeight, h);
    }

    /// <summary>
    /// Groupe quelque chose dans un cadre (BeginBox … EndBox) : palette EVRIVIK dans le jeu, simple boîte
    /// dans la palette Unity. Le contenu est rentré des deux côtés pour ne pas déborder sur le bord.
    /// Le cadre est dessiné derrière tout ce qu'il y a dedans, à la hauteur mesurée la fois précédente.
    /// </summary>
    public void BeginBox()
    {
        string key = NextKey();
        // On the first frame for a key the height is 0, so no frame is drawn. After that it uses
        // last frame's measurement, so a change in content shows one frame late.
        BoxHeights.TryGetValue(key, out var dessinee);
        float padding = EvrivikGui.Themed ? 10f : 6f;
        float inset = EvrivikGui.Themed ? 8f : 4f;
        if (dessinee > 0)
        {
            // Drawn before the contents so it sits behind them.
            if (EvrivikGui.Themed) EvrivikGui.DrawSection(new Rect(_f.X, _f.Y, _f.Width, dessinee));
            else GUI.Box(new Rect(_f.X, _f.Y, _f.Width, dessinee), GUIContent.none);
        }
        _frames.Push(_f);
        _f.X += padding;
        _f.Width -= 2 * padding;
        _f.Y += inset;
        // The recorded top is the box's outer top, before the inset.
        _boxKeys.Push((key, _f.Y - inset));
    }
    public void EndBox()
    {
        var (key, top) = _boxKeys.Pop();
        float bottom = _f.Y + (EvrivikGui.Themed ? 4 : 0);
        _f = _frames.Pop();
        // Example, themed: top 100 and contents ending at Y 160 give a bottom of 164, a stored
        // height of 66, and the parent resumes at 170.
        BoxHeights[key] = bottom - top + 2;
        _f.Y = bottom + 2 + Gap;
    }

    /// <summary>Texte explicatif : prend la largeur restante (ou celle donnée), sur autant de lignes que le texte en a.</summary>
    public void Label(string text, float width = -1f)
    {
        // Single-line text uses the standard row height. Only text with newlines is measured.
        Rect r = Next(width, text.Contains("\n") ? EvrivikGui.TextHeight(text) : EvrivikGui.Row);
        GUI.Label(r, text, EvrivikGui.Label);
    }

    /// <summary>Grand titre de page, avec un petit texte explicatif dessous.</summary>
    public void Header(string text, string? hint = null)
    {
        GUI.Label(Next(-1f, 28f), "<size=17><b>" + text + "</b></size>", EvrivikGui.Label);
        if (hint != null)
            Label($"<color=#{(EvrivikGui.Themed ? EvrivikGui.MutedHex : "999999")}>{hint}</color>", -1f);
    }

    /// <summary>Repère un clic sans le dessiner : l'appelant peut dessiner comme il veut (rangées d'audios). Rend la position relative au coin.</summary>
    public bool AreaClick(Rect rect, out Vector2 local, out int button)
    {
        local = Vector2.zero;
        button = -1;
        Event e = Event.current;
        if (!GUI.enabled || e == null || e.type != EventType.MouseDown || !EvrivikGui.Contains(rect, e.mousePosition))
            return false;
        local = new Vector2(e.mousePosition.x - rect.x, e.mousePosition.y - rect.y);
        // If reading the button fails, it falls back to 0, the left button.
        try { button = e.button; } catch (Exception) { button = 0; }
        EvrivikGui.NoteClick(_owner, e.mousePosition);
        // Consuming the event stops any later control from also taking this click.
        EvrivikGui.Use(e);
        return true;
    }

    private bool Clicked(Rect rect)
    {
        if (!GUI.enabled) return false;
        Event e = Event.current;
        if (e == null || e.type != EventType.MouseDown || !EvrivikGui.Contains(rect, e.mousePosition)) return false;
        EvrivikGui.NoteClick(_owner, e.mousePosition);
        EvrivikGui.Use(e);
        return true;
    }

    /// <summary>Zone réservée sans dessin : rend le rectangle réservé.</summary>
    public Rect Area(float width, float height) => Next(width, height);

    /// <summary>Bouton standard : la couleur du jeu, souris seulement.</summary>
    public bool Button(string text, float width = -1f, float height = 0f)
    {
        if (height <= 0) height = EvrivikGui.Row;
        Rect r = Next(width, height);
        bool clicked = Clicked(r);
        EvrivikGui.DrawButton(r, text);
        return clicked;
    }

    /// <summary>Case à cocher façon jeu (× quand elle est cochée) + son libellé. La valeur ne change pas toute seule.</summary>
    public bool Toggle(bool value, string text, float width = -1f)
    {
        Rect r = Next(width, EvrivikGui.Row);
        if (Clicked(r)) value = !value;
        EvrivikGui.DrawCheck(r, text, value);
        return value;
    }

    /// <summary>Bouton qui s'allume quand il est actif.</summary>
    public bool ToggleButton(bool value, string text, float width = -1f, float height = 0f)
    {
        if (height <= 0) height = EvrivikGui.Row;
        Rect r = Next(width, height);
        if (Clicked(r)) value = !value;
        EvrivikGui.DrawButton(r, text, value);
        return value;
    }

    /// <summary>Choix entre plusieurs valeurs : rend l'index choisi. À la suite dans la rangée courante (ou dans une rangée à elle si aucune n'est ouverte).</summary>
    public int Toolbar(int selected, string[] labels, float width = -1f, float height = 0f)
    {
        if (height <= 0) height = EvrivikGui.Row;
        // Example: width 300, 3 labels and a gap of 4 give (300 - 8) / 3 = 97.3 each. Width is
        // read before any row is opened, so inside an existing row it is the remaining width.
        float each = ((width < 0 ? Width : width) - Gap * (labels.Length - 1)) / labels.Length;
        bool openRow = !_f.Horizontal;
        if (openRow) BeginHorizontal();
        int chosen = selected;
        for (int i = 0; i < labels.Length; i++)
        {
            Rect r = Next(each, height);
            if (Clicked(r)) chosen = i;
            // The highlight uses chosen, so a click shows as selected on the same pass.
            EvrivikGui.DrawButton(r, labels[i], i == chosen);
        }
        if (openRow) EndHorizontal();
        return chosen;
    }

    /// <summary>Largeur de travail, qui tient compte d'une rangée horizontale en cours.</summary>
    public float Width => _f.Horizontal ? _f.Width - (_f.RowX - _f.X) : _f.Width;

    /// <summary>
    /// These are static and shared by all layouts. Keys carry the owner id, so separate windows do
    /// not collide if their owners differ.
    /// </summary>
    private static string? _activeSlider;
    private static string? _focusedField;

    /// <summary>Glissière entre min et max : glisser avec la souris. Rend la valeur (inchangée si pas touchée).</summary>
    public float Slider(float value, float min, float max, float width = -1f)
    {
        string key = NextKey();
        Rect r = Next(width, EvrivikGui.Row);
        Rect track = new(r.x, r.y + r.height / 2 - 3, r.width, 6);
        // A range with max <= min pins the knob at the left.
        float pos = max > min ? Mathf.Clamp01((value - min) / (max - min)) : 0f;
        // The knob travels over the track width minus its own 12 px, so it never leaves the track.
        Rect knob = new(track.x + pos * (track.width - 12f), r.y + 2, 12f, r.height - 4);
        if (EvrivikGui.Themed) { EvrivikGui.DrawField(track); EvrivikGui.DrawButton(knob, "", _activeSlider == key); }
        else { GUI.Box(track, GUIContent.none); GUI.Box(knob, GUIContent.none); }
        Event e = Event.current;
        // After a press, the slider keeps tracking the mouse even outside its rect, until MouseUp.
        if (GUI.enabled && e.type == EventType.MouseDown && EvrivikGui.Contains(r, e.mousePosition)) { _activeSlider = key; EvrivikGui.Use(e); }
        else if (e.type == EventType.MouseUp && _activeSlider == key) { _activeSlider = null; EvrivikGui.Use(e); }
        // Use turns a consumed MouseDown into Used. Accepting Used lets the value jump to the
        // click point on the same pass.
        if (_activeSlider == key && (e.type == EventType.MouseDrag || e.type == EventType.MouseDown || e.type == EventType.Used))
        {
            float p = Mathf.Clamp01((e.mousePosition.x - track.x) / Math.Max(1f, track.width));
            value = min + p * (max - min);
        }
        return value;
    }

    /// <summary>Champ texte d'une ligne : cliquer dedans puis taper ; Entrée/Échap pour valider ; rend la valeur.</summary>
    public string TextField(string value, int maxLength, float width = -1f)
    {
        string key = NextKey();
        Rect r = Next(width, EvrivikGui.Row);
        bool focused = _focusedField == key;
        Event e = Event.current;
        if (e.type == EventType.MouseDown)
        {
            if (GUI.enabled && EvrivikGui.Contains(r, e.mousePosition)) { _focusedField = key; focused = true; EvrivikGui.Use(e); }
            else if (focused) { _focusedField = null; focused = false; }
        }
        value = value ?? "";
        if (focused && e.type == EventType.KeyDown)
        {
            if (e.keyCode == KeyCode.Backspace) { if (value.Length > 0) value = value[..^1]; EvrivikGui.Use(e); }
            else if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter || e.keyCode == KeyCode.Escape) { _focusedField = null; EvrivikGui.Use(e); }
            else if (e.character != '\0' && !char.IsControl(e.character)) { if (value.Length < maxLength) value += e.character; EvrivikGui.Use(e); }
        }
        // The cursor is visible for half of each second.
        bool showCursor = focused && Time.realtimeSinceStartup % 1f < 0.5f;
        if (EvrivikGui.Themed) EvrivikGui.DrawField(r, focused);
        else GUI.Box(r, GUIContent.none);
        GUI.Label(new Rect(r.x + 6, r.y, r.width - 12, r.height), value + (showCursor ? "|" : ""), EvrivikGui.Label);
        return value;
    }

    /// <summary>True si un champ texte a le focus (frappes à réserver au champ)</summary>
    public static bool IsTyping => _focusedField != null;

    /// <summary>Zone à défilement : tout ce qui suit est dessiné dans un groupe, la molette la fait glisser</summary>
    public void BeginScroll(float height, string? id = null)
    {
        string key = id ?? NextKey();      // un id fixe garde la position même si la liste est rebâtie
        Rect r = Next(-1, height);
        ScrollOffsets.TryGetValue(key, out float scroll);
        ContentHeights.TryGetValue(key, out float content);
        Event e = Event.current;
        // Each wheel unit scrolls 20 px.
        if (e.type == EventType.ScrollWheel && EvrivikGui.Contains(r, e.mousePosition)) { scroll += e.delta.y * 20f; EvrivikGui.Use(e); }
        // This is clamped against last frame's content height. Content that fits gives an offset
        // of 0.
        scroll = Mathf.Clamp(scroll, 0f, Math.Max(0f, content - height));
        ScrollOffsets[key] = scroll;
        if (content > height)
        {
            // Thumb size is proportional to the visible share, with a minimum of 20. Example: 200
            // visible out of 800 gives 50.
            float thumb = Math.Max(20f, height * height / content);
            float thumbY = r.y + (height - thumb) * (scroll / (content - height));
            GUI.Box(new Rect(r.x + r.width - 6, thumbY, 6, thumb), GUIContent.none, EvrivikGui.ScrollThumb);
        }
        // The group makes contents use local coordinates and clips anything outside the visible
        // height. The 8 px kept on the right leaves room for the thumb.
        GUI.BeginGroup(new Rect(r.x, r.y, r.width - 8, height));
        _frames.Push(_f);
        _scrollKeys.Push((key, height));
        // Contents start at -scroll, so scrolled-off items lie above the clipped group.
        _f = new Frame { X = 0f, Y = -scroll, Width = r.width - 8 };
    }
    public void EndScroll()
    {
        var (key, _) = _scrollKeys.Pop();
        ScrollOffsets.TryGetValue(key, out float scroll);
        // Y started at -scroll, so adding scroll back gives the full content height, trailing Gap
        // included.
        ContentHeights[key] = _f.Y + scroll;   // hauteur réelle du contenu
        GUI.EndGroup();
        _f = _frames.Pop();
    }
}
