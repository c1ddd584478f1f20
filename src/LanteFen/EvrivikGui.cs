/*
 * Shared immediate-mode drawing helpers for mod windows, meant to run inside an OnGUI pass since
 * they call GUI.Box, GUI.Label and GUI.skin. When Themed is true, every look is a flat style built
 * by Solid from a one-pixel texture and cached by key in ThemeStyles. Composite pieces such as
 * window chrome, buttons, check boxes and bars are stacks of boxes drawn back to front. When
 * Themed is false, buttons and checks use copies of GUI.skin styles built lazily on first use.
 * Event consumption and exception warnings go through Use and Report, which go quiet after the
 * first failure or repeat.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace LanteFen
{
    // Aides GUI communes à tous les mods.
    internal static class EvrivikGui
    {
        // Style du jeu : fond sombre, bordure fine, liseré bleu, libellés
        // clairs, boutons plats aux coins nets. Désactivable.
        public static bool Themed = true;

        /// <summary>
        /// Row height when not themed; themed rows read Row instead, which is 26.
        /// </summary>
        public const float LineHeight = 22f;
        public const float Gap = 4f;

        // Couleurs du texte : clair et atténué.
        public const string TextHex = "EEF1F6";
        public const string MutedHex = "AEB8C8";

        /// <summary>
        /// Set to true the first time Event.Use throws and never reset, so for the rest of the
        /// session Use returns without touching events.
        /// </summary>
        private static bool _useBroken;

        /// <summary>
        /// Fallback skin copies and the label style are built once on first use and never rebuilt,
        /// so they keep whatever GUI.skin and Themed held at that moment.
        /// </summary>
        private static GUIStyle _button, _buttonHover, _buttonOn, _check, _label, _richBox, _buttonToggle;

        // Styles plats mis en cache par clé.
        private static readonly Dictionary<string, GUIStyle> ThemeStyles = new Dictionary<string, GUIStyle>();

        /// <summary>
        /// These metrics follow Themed on every read, so switching Themed changes row, title and
        /// chrome sizes at once, unlike the cached fallback styles.
        /// </summary>
        public static float Row => Themed ? 26f : LineHeight;
        public static float TitleHeight => Themed ? 30f : 20f;
        public static float Chrome => Themed ? 44f : 36f;

        /// <summary>
        /// Unpacks a 0xRRGGBB integer into channels from 0 to 1: 0xFF8000 gives red 255/255 = 1,
        /// green 128/255 ≈ 0.502 and blue 0, with alpha passed through.
        /// </summary>
        private static Color C(int rgb, float a = 1f) =>
            new Color(((rgb >> 16) & 0xff) / 255f, ((rgb >> 8) & 0xff) / 255f, (rgb & 0xff) / 255f, a);

        private static Color TextColor => C(0xEEF1F6);
        private static Color AccentColor => C(0x2F64C8);

        // Style plat (aucun sprite) : couleur unie, recréé si sa texture a
        // disparu.
        private static GUIStyle Solid(string key, Color background, int fontSize = 14,
            TextAnchor alignment = TextAnchor.MiddleLeft, int padding = 0, int vertical = -1)
        {
            // A cached style is reused only while its texture is alive; Unity's overloaded null
            // check treats a destroyed texture as null, so the style is rebuilt under the same
            // key.
            if (ThemeStyles.TryGetValue(key, out GUIStyle existing) && existing.normal.background != null)
            {
                return existing;
            }

            var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.SetPixels(new[] { background });
            texture.Apply(false);
            // HideAndDontSave keeps the texture out of scene unloads and out of the hierarchy.
            texture.hideFlags = HideFlags.HideAndDontSave;
            // A negative vertical means the same as padding: Panel gets 10 on all sides, while
            // BoxStyle with UpperLeft passes 10 horizontally and 8 vertically.
            vertical = vertical < 0 ? padding : vertical;
            var style = new GUIStyle
            {
                alignment = alignment,
                richText = true,
                fontSize = fontSize,
                wordWrap = false,
                padding = new RectOffset { left = padding, right = padding, top = vertical, bottom = vertical },
                border = new RectOffset(),
            };
            style.normal.background = texture;
            style.normal.textColor = TextColor;
            ThemeStyles[key] = style;
            return style;
        }

        /// <summary>
        /// Each access goes through Solid, so these properties cost a dictionary lookup per call
        /// and rebuild themselves if their texture is lost.
        /// </summary>
        private static GUIStyle Panel => Solid("panel", C(0x161A22, 0.97f), 14, TextAnchor.UpperLeft, 10);
        private static GUIStyle Border => Solid("border", C(0x3C4760));
        private static GUIStyle TitleBar => Solid("title", C(0x232A38), 15, TextAnchor.MiddleLeft, 10);
        private static GUIStyle Section => Solid("section", C(0x1F2531));
        private static GUIStyle Field => Solid("field", C(0x0D1016), 14, TextAnchor.MiddleLeft, 6);
        private static GUIStyle Accent => Solid("accent", AccentColor);
        private static GUIStyle Mark => Solid("mark", TextColor);

        /// <summary>
        /// The on state takes priority over hover, so an active button keeps the accent fill even
        /// under the pointer.
        /// </summary>
        private static GUIStyle ButtonStyle(bool on, bool hover)
        {
            if (on)
            {
                return Solid("btn.on", AccentColor, 14, TextAnchor.MiddleCenter, 4);
            }

            return hover
                ? Solid("btn.hover", C(0x3A4560), 14, TextAnchor.MiddleCenter, 4)
                : Solid("btn", C(0x2C3446), 14, TextAnchor.MiddleCenter, 4);
        }

        /// <summary>
        /// Draws four 1-pixel strips along the inside of r's edges, so the frame covers the rect's
        /// outermost pixels rather than enlarging it.
        /// </summary>
        public static void DrawFrame(Rect r, bool accent = false)
        {
            GUIStyle line = accent ? Accent : Border;
            GUI.Box(new Rect(r.x, r.y, r.width, 1f), "", line);
            GUI.Box(new Rect(r.x, r.y + r.height - 1f, r.width, 1f), "", line);
            GUI.Box(new Rect(r.x, r.y, 1f, r.height), "", line);
            GUI.Box(new Rect(r.x + r.width - 1f, r.y, 1f, r.height), "", line);
        }

        // Cadre d'une fenêtre : panneau, barre de titre, liseré bleu, bordure.
        public static void DrawWindowChrome(Rect local, string title)
        {
            // Order matters: the panel is painted first, then the title bar and a 2-pixel accent
            // strip under it, and the frame last so it sits on top of both.
            GUI.Box(local, "", Panel);
            GUI.Box(new Rect(local.x, local.y, local.width, TitleHeight), "<b>" + title + "</b>", TitleBar);
            GUI.Box(new Rect(local.x, local.y + TitleHeight, local.width, 2f), "", Accent);
            DrawFrame(local);
        }

        // Bloc de contenu (groupe d'options).
        public static void DrawSection(Rect r)
        {
            GUI.Box(r, "", Section);
            DrawFrame(r);
        }

        // Zone de saisie avec cadre.
        public static void DrawField(Rect r, bool focused = false)
        {
            GUI.Box(r, "", Field);
            DrawFrame(r, focused);
        }

        // Jauge de progression.
        public static void DrawBar(Rect r, float t)
        {
            // The fill is inset by 1 pixel to stay inside the field's frame. With width 102 and t
            // 0.5, the fill is (102 − 2) × 0.5 = 50 pixels wide. A t of 0 or below draws no fill.
            t = Mathf.Clamp01(t);
            if (Themed)
            {
                DrawField(r, false);
                if (t > 0f)
                {
                    GUI.Box(new Rect(r.x + 1f, r.y + 1f, (r.width - 2f) * t, r.height - 2f), "", Accent);
                }
            }
            else
            {
                GUI.Box(r, "");
                if (t > 0f)
                {
                    GUI.Box(new Rect(r.x, r.y, r.width * t, r.height), "");
                }
            }
        }

        /// <summary>
        /// Themed thumbs use a cached flat style; otherwise the live skin box style itself is
        /// returned.
        /// </summary>
        public static GUIStyle ScrollThumb => Themed
            ? Solid("thumb", C(0x5A6680))
            : GUI.skin.box;

        /// <summary>
        /// Half-open test: a point on the left or top edge is inside, and one on the right or
        /// bottom edge is not.
        /// </summary>
        public static bool Contains(Rect r, Vector2 p) =>
            p.x >= r.x && p.x < r.x + r.width && p.y >= r.y && p.y < r.y + r.height;

        // Si Event.Use lève, on cesse de l'appeler et les clics restent non consommés.
        public static void Use(Event e)
        {
            if (_useBroken)
            {
                return;
            }

            // The first exception from Event.Use turns off later calls and is reported once;
            // events then stay unconsumed and may reach other GUI handlers.
            try
            {
                e.Use();
            }
            catch (Exception ex)
            {
                _useBroken = true;
                Report("Event.Use", ex);
            }
        }

        private static readonly HashSet<int> ClickLogged = new HashSet<int>();

        // Trace du premier clic reçu par une fenêtre. Une ligne par fenêtre et
        // par session.
        public static void NoteClick(int owner, Vector2 position)
        {
            // HashSet.Add returns false for an owner already seen, so only the first click per
            // window id is logged while the process runs.
            if (ClickLogged.Add(owner))
            {
                Log.LogInfo($"Fenêtre {owner} : premier clic reçu en ({position.x:0}, {position.y:0})");
            }
        }

        // Copie d'un style du skin avec un seul état.
        private static GUIStyle CopyState(GUIStyle source, GUIStyleState state, TextAnchor alignment)
        {
            // Only the normal state is filled, so the copy shows no hover or press visuals by
            // itself; DrawButton chooses between separate copies instead.
            return new GUIStyle
            {
                alignment = alignment,
                richText = true,
                fontSize = source.fontSize,
                border = source.border,
                padding = source.padding,
                wordWrap = false,
                normal = { background = state.background, textColor = state.textColor },
            };
        }

        // Bouton du style du jeu : plat, coins nets, bordure fine, marque claire
        // à gauche quand actif, bordure bleue au survol.
        public static void DrawButton(Rect rect, string text, bool on = false)
        {
            if (Themed)
            {
                // Hover is computed from the mouse position because the flat styles have no hover
                // state; a disabled button never counts as hovered.
                bool hover = GUI.enabled && Event.current != null && Contains(rect, Event.current.mousePosition);
                Color savedColor = GUI.color;
                if (!GUI.enabled)
                {
                    // Disabled themed buttons are drawn at 40% of the caller's alpha, and
                    // GUI.color is restored before returning.
                    GUI.color = savedColor * new Color(1f, 1f, 1f, 0.4f);
                }

                GUI.Box(rect, text, ButtonStyle(on, hover));
                if (on)
                {
                    // A 4-pixel light strip over the left edge marks the active state on top of
                    // the accent fill.
                    GUI.Box(new Rect(rect.x, rect.y, 4f, rect.height), "", Mark);
                }

                // The blue frame shows only for hover on an inactive button; an active one keeps
                // the plain border.
                DrawFrame(rect, hover && !on);
                GUI.color = savedColor;
                return;
            }

            // For the fallback copies, hover uses the normal state when the skin has no hover
            // texture, and on uses onNormal, or else active.
            if (_button == null)
            {
                GUIStyle skin = GUI.skin.button;
                _button = CopyState(skin, skin.normal, TextAnchor.MiddleCenter);
                _buttonHover = CopyState(skin, skin.hover.background != null ? skin.hover : skin.normal, TextAnchor.MiddleCenter);
                _buttonOn = CopyState(skin, skin.onNormal.background != null ? skin.onNormal : skin.active, TextAnchor.MiddleCenter);
            }

            bool pointerOn = GUI.enabled && Event.current != null && Contains(rect, Event.current.mousePosition);
            Color callerColor = GUI.color;
            if (on)
            {
                // An active fallback button is tinted by multiplying the caller's color. This tint
                // and the 50% disabled fade never combine, and on takes priority.
                GUI.color = callerColor * new Color(0.65f, 0.9f, 1f, 1f);
            }
            else if (!GUI.enabled)
            {
                GUI.color = callerColor * new Color(1f, 1f, 1f, 0.5f);
            }

            GUI.Box(rect, text, on ? _buttonOn : (pointerOn ? _buttonHover : _button));
            // Restores the caller's GUI.color so that the tint or fade does not leak into later
            // controls.
            GUI.color = callerColor;
        }

        // Case à cocher : petite boîte, une marque à l'intérieur si actif.
        public static void DrawCheck(Rect rect, string text, bool on)
        {
            if (Themed)
            {
                bool hover = GUI.enabled && Event.current != null && Contains(rect, Event.current.mousePosition);
                // The box is 18 pixels and centered vertically: a 26-pixel row puts it at y + (26
                // − 18) / 2 = y + 4. The mark is inset 4 pixels on each side.
                var box = new Rect(rect.x, rect.y + (rect.height - 18f) / 2f, 18f, 18f);
                DrawField(box, hover);
                if (on)
                {
                    GUI.Box(new Rect(box.x + 4f, box.y + 4f, 10f, 10f), "", Mark);
                }

                // The label starts 26 pixels in, which is the 18-pixel box plus an 8-pixel gap.
                GUI.Label(new Rect(rect.x + 26f, rect.y, rect.width - 26f, rect.height), text, Label);
                return;
            }

            if (_check == null)
            {
                _check = CopyState(GUI.skin.button, GUI.skin.button.normal, TextAnchor.MiddleCenter);
            }

            // Unthemed checks show an "x" inside a 16-pixel button box, with the label 20 pixels
            // in.
            GUI.Box(new Rect(rect.x, rect.y + (rect.height - 16f) / 2f, 16f, 16f), on ? "x" : "", _check);
            GUI.Label(new Rect(rect.x + 20f, rect.y, rect.width - 20f, rect.height), text, Label);
        }

        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("EvrivikGui");
        private static readonly HashSet<string> Reported = new HashSet<string>();

        // Un seul avertissement par exception distincte.
        public static void Report(string where, Exception e)
        {
            // The key is where, the exception type name and the message, without the stack. The
            // same failure from another call path is not logged again. A message that varies per
            // call logs each variant, and Reported grows with them.
            string message = where + ": " + e.GetType().Name + ": " + e.Message;
            if (Reported.Add(message))
            {
                Log.LogWarning(message + "\n" + e.StackTrace);
            }
        }

        // Libellé en style du jeu : texte clair, taille unique.
        public static GUIStyle Label
        {
            get
            {
                // Built on the first read only, so its font size and color follow Themed at that
                // time and keep those values afterwards.
                if (_label == null)
                {
                    GUIStyle skin = GUI.skin.label;
                    _label = new GUIStyle
                    {
                        richText = true,
                        wordWrap = false,
                        alignment = TextAnchor.MiddleLeft,
                        fontSize = Themed ? 14 : skin.fontSize,
                        padding = skin.padding,
                    };
                    _label.normal.textColor = Themed ? TextColor : skin.normal.textColor;
                }

                return _label;
            }
        }

        // Style de bouton du skin par défaut.
        public static GUIStyle ButtonToggle => _buttonToggle ?? (_buttonToggle = GUI.skin.button);

        // Style partagé pour un texte riche sur fond.
        public static GUIStyle RichBox => _richBox ?? (_richBox = BoxStyle(13, TextAnchor.UpperLeft));

        public static GUIStyle BoxStyle(int fontSize, TextAnchor alignment)
        {
            if (Themed)
            {
                // Themed styles are cached per font size and alignment, for example
                // "box.13.UpperLeft". UpperLeft text gets 8 pixels of vertical padding and other
                // alignments get 2.
                return Solid("box." + fontSize + "." + alignment, C(0x161A22, 0.92f),
                    fontSize, alignment, 10, alignment == TextAnchor.UpperLeft ? 8 : 2);
            }

            // Unthemed, a new style copying the skin box is built on every call; RichBox keeps the
            // first one it gets.
            GUIStyle skin = GUI.skin.box;
            return new GUIStyle
            {
                alignment = alignment,
                richText = true,
                fontSize = fontSize,
                border = skin.border,
                padding = skin.padding,
                margin = skin.margin,
                wordWrap = skin.wordWrap,
                normal = { background = skin.normal.background, textColor = skin.normal.textColor },
            };
        }

        /// <summary>
        /// Zero border, padding and margin let the texture stretch across the whole rect when drawn
        /// with DrawTexture.
        /// </summary>
        public static GUIStyle TextureStyle(Texture2D texture) => new GUIStyle
        {
            border = new RectOffset(),
            padding = new RectOffset(),
            margin = new RectOffset(),
            normal = { background = texture },
        };

        /// <summary>
        /// Draws through GUI.Box with no text, so the style's background fills rect.
        /// </summary>
        public static void DrawTexture(Rect rect, GUIStyle textureStyle) => GUI.Box(rect, "", textureStyle);

        // Hauteur estimée d'un texte d'après son nombre de lignes.
        public static float TextHeight(string text) =>
            Math.Max(1, text.Split('\n').Length) * (Themed ? 20f : 18f) + (Themed ? 6f : 4f);
    }
}
