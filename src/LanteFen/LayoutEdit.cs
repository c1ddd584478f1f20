using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LanteFen;

/// <summary>
/// Mode déplacement des cadres : la touche et la bannière. Chaque mod
/// garde ses cadres (MovableBox) mais tous réagissent à la même touche,
/// choisie dans la configuration, et affichent la même bannière.
/// </summary>
internal static class LayoutEdit
{
    /// <summary>
    /// Shared by every mod, so move mode, the frame stamps and the saved cursor are common to all
    /// of them.
    /// </summary>
    const string ActiveKey = "evrivik.layout.edit";
    const string ToggleFrameKey = "evrivik.layout.toggleframe";
    const string BannerFrameKey = "evrivik.layout.bannerframe";
    const string CursorKey = "evrivik.layout.cursor";

    public static bool Active => AppDomain.CurrentDomain.GetData(ActiveKey) is bool b && b;

    /// <summary>
    /// À appeler une fois par image DANS Update du mod, quel que soit son
    /// état.
    /// </summary>
    public static void Update(Key key)
    {
        Keyboard? keyboard = Keyboard.current;
        // Key.None disables the toggle.
        if (keyboard is null || key == Key.None || EvrivikLayout.IsTyping || !keyboard[key].wasPressedThisFrame)
        {
            return;
        }

        // Chaque mod de la suite exécute cette méthode sur la même image :
        // sans ce repère la bascule s'annulerait.
        if (AppDomain.CurrentDomain.GetData(ToggleFrameKey) is int frame && frame == Time.frameCount)
        {
            return;
        }

        // Stamped before flipping. Example: three mods on frame 100: the first flips, the other
        // two see 100 and return.
        AppDomain.CurrentDomain.SetData(ToggleFrameKey, Time.frameCount);
        bool active = !Active;
        AppDomain.CurrentDomain.SetData(ActiveKey, active);
        if (active)
        {
            // Un cadre n'accepte le glisser qu'avec le curseur visible. Le
            // curseur d'origine est rendu en quittant le mode.
            AppDomain.CurrentDomain.SetData(CursorKey, (Cursor.visible, Cursor.lockState));
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }
        else if (AppDomain.CurrentDomain.GetData(CursorKey) is ValueTuple<bool, CursorLockMode> cursor)
        {
            Cursor.visible = cursor.Item1;
            Cursor.lockState = cursor.Item2;
        }
    }

    /// <summary>
    /// Bannière en haut de l'écran, dessinée pendant la passe de rendu
    /// (EventType.Repaint) et une seule fois par image, quel que soit le
    /// mod qui l'appelle.
    /// </summary>
    public static void DrawBanner(Key key, GUIStyle style)
    {
        // Layout and input events skip, so the box is drawn only in the render pass.
        if (!Active || Event.current is null || Event.current.type != EventType.Repaint)
        {
            return;
        }

        // Sinon chaque mod la redessinerait dans la même image.
        if (AppDomain.CurrentDomain.GetData(BannerFrameKey) is int frame && frame == Time.frameCount)
        {
            return;
        }

        // Stamped so the other mods skip this frame.
        AppDomain.CurrentDomain.SetData(BannerFrameKey, Time.frameCount);
        const float width = 620f;
        // Centred horizontally. Example: on a 1920-wide screen x = (1920 − 620) / 2 = 650.
        GUI.Box(
            new Rect((Screen.width - width) / 2f, 40f, width, 30f),
            Lang.Pick(
                $"<b>Mode déplacement</b> : glisse les cadres · clic droit = position d'origine · {key} pour terminer",
                $"<b>Move mode</b>: drag the frames · right click = default position · {key} to finish"),
            style);
    }
}
