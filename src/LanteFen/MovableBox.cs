using System;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace LanteFen;

/// <summary>
/// Cadre d'information déplaçable en mode déplacement : la position
/// relative à l'écran est mémorisée dans la configuration du mod. Un clic
/// droit remet le cadre à son emplacement d'origine.
/// </summary>
internal sealed class MovableBox
{
    /// <summary>
    /// Stores "x;y" as fractions of the screen, in invariant culture. Empty means the original
    /// position.
    /// </summary>
    readonly ConfigEntry<string> _position;
    bool _dragging;
    Vector2 _grab;
    Rect _dragRect;

    public MovableBox(ConfigFile config, string section, string key)
    {
        // Binding the same section and key returns the same entry.
        _position = config.Bind(section, key, "", "Position du cadre (x;y en proportion de l'écran), vide = position d'origine. Se règle avec le mode déplacement (F11).");
    }

    /// <summary>
    /// Position à utiliser à l'image courante, clampée à l'écran (la taille
    /// d'un cadre change avec les lignes qu'il contient).
    /// </summary>
    public Rect Place(Rect original)
    {
        // Edit clamps while dragging, so no clamp here.
        if (_dragging)
        {
            // Le déplacement suit le pointeur, la taille du cadre n'est pas
            // la taille fixe de la position d'origine.
            return new Rect(_dragRect.x, _dragRect.y, original.width, original.height);
        }

        Rect rect = original;
        // Anything other than two parseable numbers keeps the original rect.
        string[] parts = (_position.Value ?? "").Split(';');
        if (parts.Length == 2
            && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float relX)
            && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float relY))
        {
            // Example: "0.25;0.5" on 1920 × 1080 gives (480, 540).
            rect = new Rect(relX * Screen.width, relY * Screen.height, original.width, original.height);
        }

        // Max(0, …) keeps the bound non-negative: a frame larger than the screen is pinned at 0.
        rect.x = Mathf.Clamp(rect.x, 0f, Mathf.Max(0f, Screen.width - rect.width));
        rect.y = Mathf.Clamp(rect.y, 0f, Mathf.Max(0f, Screen.height - rect.height));
        return rect;
    }

    /// <summary>
    /// À appeler en fin de construction du cadre : en mode déplacement le
    /// cadre se glisse à la souris, hors mode déplacement il est rendu tel
    /// quel sans intercepter la souris.
    /// </summary>
    public Rect Edit(Rect rect)
    {
        if (!LayoutEdit.Active)
        {
            // Leaving move mode mid-drag drops the drag without saving.
            _dragging = false;
            return rect;
        }

        Event? evn = Event.current;
        if (evn is not null)
        {
            Vector2 mouse = evn.mousePosition;
            bool inside = EvrivikGui.Contains(rect, mouse);

            if (evn.type == EventType.MouseDown && inside)
            {
                int button = 0;
                // If the button cannot be read, it is treated as the left button.
                try { button = evn.button; } catch (Exception) { }
                if (button == 1)
                {
                    // Clears the stored position, so the next Place uses the original.
                    _position.Value = "";
                    EvrivikGui.Use(evn);
                    return rect;
                }

                _dragging = true;
                _dragRect = rect;
                // The offset of the grab point inside the frame, so the frame does not jump to the
                // cursor.
                _grab = mouse - new Vector2(rect.x, rect.y);
                EvrivikGui.Use(evn);
            }
            else if (_dragging && (evn.type == EventType.MouseDrag || evn.type == EventType.MouseMove))
            {
                // Le pointeur reste saisi même s'il sort de la fenêtre.
                rect.x = Mathf.Clamp(mouse.x - _grab.x, 0f, Mathf.Max(0f, Screen.width - rect.width));
                rect.y = Mathf.Clamp(mouse.y - _grab.y, 0f, Mathf.Max(0f, Screen.height - rect.height));
                _dragRect = rect;
            }
            else if (_dragging && evn.type == EventType.MouseUp)
            {
                _dragging = false;
                // The position is written to configuration only on release.
                Save(rect);
            }
        }

        EvrivikGui.DrawFrame(rect, true);
        return rect;
    }

    void Save(Rect rect)
    {
        // Example: x 480 on a 1920-wide screen is stored as 0.25. Max(1, …) avoids dividing by
        // zero. At most four decimals are kept.
        _position.Value = string.Format(CultureInfo.InvariantCulture, "{0:0.####};{1:0.####}",
            rect.x / Math.Max(1, Screen.width), rect.y / Math.Max(1, Screen.height));
    }
}
