using System;
using UnityEngine;

namespace LanteFen
{
    // Fenêtres flottantes (OnGUI). Le contenu est placé par un EvrivikLayout,
    // les contrôles sont dessinés en mode immédiat (EvrivikGui.DrawButton...).
    internal class EvrivikWindow
    {
        private readonly int _id;
        private readonly Func<string> _title;
        private readonly Action<EvrivikLayout> _content;
        public Rect Rect;
        private readonly GUI.WindowFunction _function;
        private readonly EvrivikLayout _layout = new EvrivikLayout();
        private float _needed;
        private readonly bool _modal;

        // Modale : autorise le déplacement par la barre de titre.
        public bool Draggable;

        public EvrivikWindow(int id, Rect rect, Func<string> title, Action<EvrivikLayout> content, bool modal = false)
        {
            _id = id;
            Rect = rect;
            _title = title;
            _content = content;
            _modal = modal;
            // The delegate is created once here and reused every frame rather than rebuilt on each
            // draw.
            _function = Draw;
        }

        public void OnGUI()
        {
            // La fenêtre s'agrandit quand son contenu dépasse, sans sortir de l'écran.
            if (_needed > Rect.height)
            {
                // _needed comes from the previous frame's layout, and the window only grows. A
                // screen of 720 with 500 needed moves y from 400 up to 220.
                Rect = new Rect(Rect.x, Math.Min(Rect.y, Math.Max(0f, Screen.height - _needed)),
                    Rect.width, Math.Min(_needed, Screen.height));
            }

            // GUI.Window returns the rect after any drag, so the result is written back to keep
            // the move.
            Rect = _modal ? GUI.ModalWindow(_id, Rect, _function, _title()) : GUI.Window(_id, Rect, _function, _title());
        }

        private void Draw(int id)
        {
            // Barre du titre (style du jeu) + cadre ; le contenu descend sous le
            // titre.
            float content = EvrivikGui.Themed ? EvrivikGui.TitleHeight + 10f : EvrivikGui.LineHeight;
            float margin = EvrivikGui.Themed ? 12 : 8;
            try
            {
                if (EvrivikGui.Themed)
                {
                    EvrivikGui.DrawWindowChrome(new Rect(0f, 0f, Rect.width, Rect.height), _title());
                }

                _layout.Begin(new Rect(margin, content, Rect.width - 2f * margin, Rect.height - content - 6f), _id);
                _content(_layout);
                _layout.End();
                // This is skipped when the content throws, so the previous size estimate is kept.
                _needed = _layout.Bottom + 4;
            }
            catch (Exception e)
            {
                EvrivikGui.Report("Fenêtre " + _id, e);
                GUI.Label(new Rect(margin, content, Rect.width - 2f * margin, 60f), "Erreur : " + e.Message, EvrivikGui.Label);
            }

            // Une modale ne se déplace que si Draggable.
            if (_modal && !Draggable)
            {
                return;
            }

            // Only the title bar starts a drag, so clicks in the content still reach the controls.
            GUI.DragWindow(new Rect(0f, 0f, Rect.width, EvrivikGui.TitleHeight));
        }
    }
}
