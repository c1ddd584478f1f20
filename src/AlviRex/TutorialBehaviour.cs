using System;
using System.IO;
using System.Text;
using LanteFen;
using UnityEngine;

namespace AlviRex
{
    // Le déroulé du didacticiel : lancé depuis le menu principal, il fait parler Milo,
    // suit les objectifs, dessine le panneau et rend la partie du joueur à la fin.
    internal class TutorialBehaviour : MonoBehaviour
    {
        private static bool _runSeen;          // la run du didacticiel a démarré
        private static Objective _announced;   // dernier objectif annoncé par Milo
        private static MovableBox _panel;

        public TutorialBehaviour(IntPtr ptr) : base(ptr) { }

        // Appelé par le menu principal (evrivik.tutorial.start).
        public static void Launch(MainMenuController menu)
        {
            try
            {
                Isolation.Begin();
            }
            catch (IOException e)
            {
                // Rien n'a été effacé : le joueur reste au menu avec sa partie.
                Plugin.Logger.LogError($"Didacticiel annulé : {e.Message}");
                return;
            }
            try
            {
                Isolation.WriteTutorialSave();
                Progress.Reset();
                Objectives.Reset();
                Milo.Reset();
                _announced = null;
                menu.NewGame();
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Lancement du didacticiel impossible : {e.Message}");
                Isolation.End(false);
            }
        }

        private void Update()
        {
            LayoutEdit.Update(Plugin.LayoutKey.Value);
            if (Game.Instance == null)
            {
                // Retour au menu en cours de didacticiel : la partie du joueur est remise en place.
                if (_runSeen && Isolation.Active) Isolation.End(false);
                _runSeen = false;
                return;
            }
            if (!Rules.On) return;
            _runSeen = true;
            Milo.Update();
            foreach (var reached in Objectives.Update())
                Plugin.Logger.LogInfo($"Objectif atteint : {reached.Fr}");
            if (Objectives.Completed)
            {
                // Partie rendue avant le retour au menu : la run du didacticiel n'est jamais
                // sauvegardée par-dessus.
                Isolation.End(true);
                Game.Instance.ReturnToMainMenu();
                return;
            }
            // La réplique suivante attend que Milo ait fini de parler.
            var current = Objectives.Current;
            if (current != _announced && !Milo.Busy)
            {
                _announced = current;
                Milo.Say(current.MiloFr, current.MiloEn, $"{Objectives.All.IndexOf(current) + 1} / {Objectives.All.Count}");
            }
        }

        private void OnGUI()
        {
            Milo.OnGUI();
            var game = Game.Instance;
            if (Rules.On)
            {
                DrawPanel(game);
                DrawMarker(game);
                if (Time.unscaledTime < Rules.BlockedMessageUntil)
                    GUI.Box(new Rect((Screen.width - 600f) / 2f, Screen.height - 140f, 600f, 34f),
                        Lang.Pick("Le didacticiel s'arrête à la deuxième couche : impossible de creuser plus bas.",
                                  "The tutorial stops at the second layer: you can't dig any deeper."),
                        EvrivikGui.BoxStyle(15, TextAnchor.MiddleCenter));
            }
            LayoutEdit.DrawBanner(Plugin.LayoutKey.Value, EvrivikGui.BoxStyle(14, TextAnchor.MiddleCenter));
        }

        // Panneau des objectifs : atteints, en cours (compteur et conseil), à venir.
        private static void DrawPanel(Game game)
        {
            var text = new StringBuilder("<b>" + Lang.Pick("Didacticiel", "Tutorial") + "</b>");
            var current = Objectives.Current;
            foreach (var o in Objectives.All)
            {
                if (o.Reached) text.Append($"\n<color=#{Palette.GoodHex()}>✔ {o.Text}</color>");
                else if (o != current) text.Append($"\n<color=#{EvrivikGui.MutedHex}>· {o.Text}</color>");
                else
                {
                    text.Append($"\n<b>▶ {o.Text}</b>");
                    foreach (var line in Milo.Wrap(o.Hint, 50)) text.Append($"\n    <color=#{EvrivikGui.MutedHex}>{line}</color>");
                }
            }
            float overflow = Bag.Overflow(game);
            if (overflow > 0)
                text.Append($"\n<color=#{Palette.WarningHex()}>" + Lang.Pick(
                    $"Sac surchargé : {Bag.Carried(game)} / {Bag.Capacity}, ralenti ×{Bag.Slowdown(overflow):0.0}",
                    $"Bag overloaded: {Bag.Carried(game)} / {Bag.Capacity}, slowed ×{Bag.Slowdown(overflow):0.0}") + "</color>");
            string content = text.ToString();
            _panel ??= new MovableBox(Plugin.Settings, "Affichage", "ObjectivesPanel");
            var r = _panel.Place(new Rect(20f, 120f, 460f, EvrivikGui.TextHeight(content)));
            GUI.Box(r, content, EvrivikGui.RichBox);
            _panel.Edit(r);
        }

        // Repère au-dessus de la cible de l'objectif, ou du conteneur quand le sac déborde.
        private static void DrawMarker(Game game)
        {
            var target = Bag.Overflow(game) > 0 ? Bag.DepositTarget(game) : Objectives.Current?.Target?.Invoke();
            var cam = Camera.main;
            if (target == null || cam == null) return;
            Vector3 p = cam.WorldToScreenPoint(target.Value);
            if (p.z <= 0) return;
            GUI.Box(new Rect(p.x - 12f, Screen.height - p.y - 40f, 24f, 24f), "▼", EvrivikGui.BoxStyle(16, TextAnchor.MiddleCenter));
        }
    }
}
