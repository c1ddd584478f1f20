/*
 * Builds the ordered list of tutorial objectives once, in the static constructor. Each objective
 * has text in both languages, a completion test, an optional progress counter and an optional map
 * target. Update is meant to be polled: it first sets sticky flags in Progress from the live game
 * (player cell, furnaces, furnace contents), then tests only the first unreached objective.
 * Objectives are therefore reached strictly in list order, at most one per call. Ore markers come
 * from a grid scan cached in Nearest, which Update empties at most once per second of unscaled
 * time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanteFen;
using UnityEngine;

namespace AlviRex
{
    // Objectifs dérivés de l'état du jeu (inventaire du joueur, four, position) :
    // le didacticiel se valide en faisant, il ne boutonne rien.
    internal class Objective
    {
        /// <summary>
        /// Title in each language; Text picks one through Lang.Pick and appends the counter to it.
        /// </summary>
        public string Fr, En;
        public string HintFr, HintEn;
        public string MiloFr;      // réplique de Milo pour cet objectif
        public string MiloEn;
        /// <summary>
        /// Completion test, called by Update only while this objective is the current one. It reads
        /// live state or Progress, so it can already be true before its turn comes.
        /// </summary>
        public Func<bool> Done;
        /// <summary>
        /// Optional progress text such as "3 / 10". The lambdas cap the shown amount with Math.Min,
        /// so it never exceeds the goal.
        /// </summary>
        public Func<string> Counter;
        /// <summary>
        /// Optional world point for a marker, at a cell centre. It may return null when nothing is
        /// found.
        /// </summary>
        public Func<Vector3?> Target;
        /// <summary>
        /// Set by Update and cleared only by Objectives.Reset; Current and Completed are both
        /// computed from it.
        /// </summary>
        public bool Reached;
        /// <summary>
        /// The counter is appended only while the objective is unreached. With 3 blocks broken, the
        /// first objective reads its title followed by "  (3 / 10)"; once reached, it shows the
        /// title alone.
        /// </summary>
        public string Text => Lang.Pick(Fr, En) + (Counter != null && !Reached ? "  (" + Counter() + ")" : "");
        public string Hint => Lang.Pick(HintFr, HintEn);
    }

    internal static class Objectives
    {
        /// <summary>
        /// Order matters: index i is paired with MiloLines[i], and Current returns the first
        /// unreached entry.
        /// </summary>
        public static readonly List<Objective> All = new List<Objective>();

        private static Game G => Game.Instance;
        /// <summary>
        /// Starts at 0, so the first Update call that gets past its early return clears the ore
        /// cache.
        /// </summary>
        private static float _nextScan;

        /// <summary>
        /// Cell (4, 7) maps to (4.5, 7.5, 0), the middle of the tile, matching the points
        /// NearestOre builds.
        /// </summary>
        private static Vector3 Center(Vector3Int cell) => new Vector3(cell.x + 0.5f, cell.y + 0.5f, 0f);

        // (texte FR, texte EN)
        private static readonly (string, string)[] MiloLines =
        {
            ("Pour creuser, avance contre un bloc de terre. Essaie d'en casser dix : tu vas vite prendre le coup de patte.",
             "To dig, walk into a dirt block. Try breaking ten: you'll get the knack in no time."),
            ("Repère le minerai de fer dans la mine. Il nous en faut cinq pour poursuivre le didacticiel.",
             "Spot the iron ore in the mine. We need five to carry on with the tutorial."),
            ("Maintenant, cherche cinq minerais de cuivre. On va préparer de quoi tester le four.",
             "Now look for five copper ores. We're getting ready to test the furnace."),
            ("Il nous manque de quoi alimenter le four. Récupère trois combustibles : du charbon, ou mieux.",
             "We need something to fuel the furnace. Grab three fuels: coal, or better."),
            ("Le sac est prêt ! Remonte à la base et rejoins le Computer.",
             "The bag is ready! Head back up to the base and reach the Computer."),
            ("Au Computer, sélectionne le four et confirme sa fabrication. On passe ensuite à son installation.",
             "At the Computer, select the furnace and confirm. Then we'll set it up."),
            ("Ouvre le menu de construction, sélectionne ton four et pose-le à un endroit accessible.",
             "Open the build menu, select your furnace and place it somewhere handy."),
            ("Ouvre le four. Ajoute du minerai et du combustible dans les emplacements correspondants. Il peut maintenant travailler.",
             "Open the furnace. Put ore and fuel in their slots. Now it can get to work."),
            ("Surveille la production, puis récupère un lingot de fer et un lingot de cuivre. Pense à reprendre les deux !",
             "Keep an eye on it, then take an iron ingot and a copper ingot. Don't forget either one!"),
            ("Direction le conteneur : dépose un lingot de fer et un lingot de cuivre pour valider cette étape.",
             "Off to the container: deposit an iron ingot and a copper ingot to clear this step."),
            ("Dernière étape : gagne un niveau, puis choisis une perk. Regarde ses effets avant de te décider.",
             "Last step: level up, then pick a perk. Check its effects before you decide."),
        };

        /// <summary>
        /// Runs once before Objectives is first used, so All is filled before Update, Current or
        /// Reset read it.
        /// </summary>
        static Objectives()
        {
            Add("Casse 10 blocs", "Break 10 blocks",
                "Avance contre un bloc de terre pour le creuser.", "Walk into a dirt block to dig it.",
                () => Progress.Blocks >= 10,
                () => $"{Math.Min(Progress.Blocks, 10)} / 10");
            // The test and the counter read Progress.Count, which grows through Progress.OnMined,
            // not from what the player currently carries.
            Add("Mine 5 minerais de fer", "Mine 5 iron ore",
                "Le fer est le minerai gris-bleu. Suis le repère.", "Iron is the blue-grey ore. Follow the marker.",
                () => Progress.Count(ResourceType.IronOre) >= 5,
                () => $"{Math.Min(Progress.Count(ResourceType.IronOre), 5)} / 5",
                () => NearestOre(ResourceType.IronOre));
            Add("Mine 5 minerais de cuivre", "Mine 5 copper ore",
                "Le cuivre est le minerai orangé.", "Copper is the orange ore.",
                () => Progress.Count(ResourceType.CopperOre) >= 5,
                () => $"{Math.Min(Progress.Count(ResourceType.CopperOre), 5)} / 5",
                () => NearestOre(ResourceType.CopperOre));
            // The test counts every type listed in Progress.Fuels, but the marker only points at
            // coal.
            Add("Mine 3 combustibles (charbon ou mieux)", "Mine 3 fuels (coal or better)",
                "Le four brûle du charbon (ou des cristaux, encore plus efficaces).", "The furnace burns coal (or crystals, even better).",
                () => Progress.FuelCount >= 3,
                () => $"{Math.Min(Progress.FuelCount, 3)} / 3",
                () => NearestOre(ResourceType.Coal));
            // No counter here; the flag behind the test is set by Update when the player's cell
            // equals Game.ComputerPos.
            Add("Retourne à la base (le Computer)", "Go back to base (the Computer)",
                "Remonte tout en haut : le Computer est la case à côté du conteneur principal.", "Climb back to the top: the Computer is the tile next to the main container.",
                () => Progress.VisitedComputer, null,
                () => Center(Game.ComputerPos));
            Add("Fabrique un four", "Craft a furnace",
                "Debout sur la case du Computer, le menu de fabrication s'ouvre. Il faut 16 pierres (minées avec la terre).", "Standing on the Computer tile opens the craft menu. You need 16 stone (mined with the dirt).",
                () => Progress.HadFurnace, null,
                () => Center(Game.ComputerPos));
            // Done as soon as any furnace build exists. Update also sets HadFurnace from that same
            // check.
            Add("Pose le four", "Place the furnace",
                "Ouvre la roue de construction, choisis le four et pose-le sur une case vide près de la base.", "Open the build wheel, pick the furnace and place it on an empty tile near the base.",
                () => Furnaces().Any());
            // The marker points at the first furnace in build order, or nowhere if none is placed.
            Add("Mets du minerai et du combustible dans le four", "Put ore and fuel in the furnace",
                "Debout sur le four : ajoute ton fer ou ton cuivre, puis ton charbon. Il cuit tout seul.", "Standing on the furnace: add your iron or copper, then your coal. It smelts on its own.",
                () => Progress.FurnaceLoaded, null,
                () => Furnaces().Select(f => (Vector3?)Center(f.Position)).FirstOrDefault());
            // HasIngot also looks in the main container, so an ingot deposited early does not undo
            // this step.
            Add("Récupère un lingot de fer et un lingot de cuivre", "Collect an iron ingot and a copper ingot",
                "Cuis aussi l'autre minerai, puis reprends les lingots dans le four.", "Smelt the other ore too, then take the ingots out of the furnace.",
                () => HasIngot(ResourceType.IronIngot) && HasIngot(ResourceType.CopperIngot), null,
                () => Furnaces().Select(f => (Vector3?)Center(f.Position)).FirstOrDefault());
            // Reads quantities held in the main container itself; Ingots returns 0 when the
            // container is null.
            Add("Dépose 1 lingot de fer et 1 de cuivre dans le conteneur", "Deposit 1 iron and 1 copper ingot in the container",
                "Le conteneur principal est à la base : ce que tu y déposes est converti en points au Computer à la fin de chaque run.", "The main container is at the base: what you deposit is converted into points at the Computer after each run.",
                () => Ingots(G?.mainContainer, ResourceType.IronIngot) >= 1 && Ingots(G?.mainContainer, ResourceType.CopperIngot) >= 1, null,
                () => G != null && G.mainContainer != null ? Center(G.mainContainer.Position) : null);
            Add("Gagne un niveau et choisis une perk", "Level up and pick a perk",
                "Miner donne de l'XP. À chaque niveau, tu choisis une perk (bonus pour la run en cours).", "Mining gives XP. At each level you pick a perk (a bonus for the current run).",
                () => Progress.PerkChosen);

            // Chaque objectif reçoit sa réplique de Milo, dans l'ordre.
            for (int i = 0; i < All.Count && i < MiloLines.Length; i++)
            {
                // Bounding the loop by both lengths means extra objectives get no line instead of
                // throwing if the arrays differ in size.
                All[i].MiloFr = MiloLines[i].Item1;
                All[i].MiloEn = MiloLines[i].Item2;
            }
        }

        /// <summary>
        /// Clears only the reached marks and the ore cache. If Progress is not reset as well, the
        /// tests still pass and the objectives are reached again, one per Update.
        /// </summary>
        public static void Reset()
        {
            foreach (var o in All) o.Reached = false;
            Nearest.Clear();
        }

        private static void Add(string fr, string en, string hintFr, string hintEn,
                                Func<bool> done, Func<string> counter = null, Func<Vector3?> target = null)
        {
            All.Add(new Objective { Fr = fr, En = en, HintFr = hintFr, HintEn = hintEn,
                                    Done = done, Counter = counter, Target = target });
        }

        // Quantité d'une ressource dans un bâtiment (0 s'il n'existe pas).
        private static int Ingots(Build build, ResourceType type)
            => build == null ? 0 : build.GetResourceQuantity(type);

        /// <summary>
        /// Lazy sequence over BuildManager.builds, empty when the manager is missing. Each Any or
        /// FirstOrDefault call walks the list again.
        /// </summary>
        private static IEnumerable<Build> Furnaces()
        {
            var bm = BuildManager.Instance;
            if (bm == null) yield break;
            var builds = bm.builds;
            for (int i = 0; i < builds.Count; i++)
                if (builds[i] != null && builds[i].BuildType == BuildType.Furnace) yield return builds[i];
        }

        /// <summary>
        /// True if the player carries at least one of the type, or the main container holds one.
        /// </summary>
        private static bool HasIngot(ResourceType type)
            => (G?.player != null && G.player.GetResourceQuantity(type) > 0) || Ingots(G?.mainContainer, type) > 0;

        /// <summary>
        /// Null once every objective is reached, or when the list is empty.
        /// </summary>
        public static Objective Current
        {
            get
            {
                for (int i = 0; i < All.Count; i++) if (!All[i].Reached) return All[i];
                return null;
            }
        }

        /// <summary>
        /// True for an empty list, since no unreached entry is found.
        /// </summary>
        public static bool Completed
        {
            get { for (int i = 0; i < All.Count; i++) if (!All[i].Reached) return false; return true; }
        }

        /// Teste l'objectif courant ; renvoie ceux qui viennent d'être atteints.
        public static List<Objective> Update()
        {
            // Returned even on the early exit, so the caller always gets a list, possibly empty.
            var completed = new List<Objective>();
            var game = G;
            // Without a game, player or block manager, nothing is tested and the ore cache keeps
            // its entries.
            if (game == null || game.player == null || BlockManager.Instance == null) return completed;

            var playerCell = BlockManager.Instance.PositionToCell(game.player.transform.position);
            // These Progress flags are only set here, never cleared, so leaving the Computer tile
            // later keeps the step done.
            if (playerCell == Game.ComputerPos) Progress.VisitedComputer = true;
            if (game.player.GetBuildQuantity(BuildType.Furnace) > 0 || Furnaces().Any()) Progress.HadFurnace = true;

            // Le four chargé : minerai dans l'entrée primaire ou lingot déjà produit.
            foreach (var furnace in Furnaces())
                if (furnace._primaryInputSlot.quantity > 0 || Ingots(furnace, ResourceType.IronIngot) + Ingots(furnace, ResourceType.CopperIngot) > 0)
                    Progress.FurnaceLoaded = true;

            // Only the current objective is tested. If the next one is already satisfied, it is
            // reached on the following call, so each step is returned in its own list.
            var obj = Current;
            if (obj != null && obj.Done())
            {
                obj.Reached = true;
                completed.Add(obj);
            }

            // Unscaled time keeps the refresh running even while the game's time scale is zero.
            if (Time.unscaledTime >= _nextScan)
            {
                // After the clear, the next NearestOre call for each type rescans the grid, so a
                // mined ore stops being the marker within about a second.
                _nextScan = Time.unscaledTime + 1f;
                // Les minerais les plus proches sont recherchés à nouveau chaque seconde.
                Nearest.Clear();
            }
            return completed;
        }

        // Position du plus proche minerai du type, dans les couches accessibles,
        // mise en cache jusqu'au prochain balayage.
        private static readonly Dictionary<ResourceType, Vector3?> Nearest = new Dictionary<ResourceType, Vector3?>();

        private static Vector3? NearestOre(ResourceType type)
        {
            // A cached null is returned too, so a type with no ore in range is not rescanned until
            // the next clear.
            if (Nearest.TryGetValue(type, out var cached)) return cached;
            Vector3? match = null;
            var game = G;
            var blocks = BlockManager.Instance;
            if (game != null && game.player != null && blocks != null)
            {
                var from = game.player.transform.position;
                float best = float.MaxValue;
                // Lowest row scanned. With a map height of 100 and 5 layers, 2 * 100 / 5 = 40, so
                // rows 99 down to 54 are read; Math.Max keeps the floor at row 0 or above.
                int bottom = Math.Max(0, Const.MapHeight - 2 * Const.MapHeight / Const.LayersCount - 6);
                for (int y = Const.MapHeight - 1; y >= bottom; y--)
                for (int x = 0; x < Const.MapWidth; x++)
                {
                    var tile = blocks.GetTile(new Vector3Int(x, y, 0));
                    // Tiles deeper than Rules.MaxLayer, or with no health left, are skipped,
                    // matching the layer that LayerLimitPatch allows to be dug.
                    if (tile == null || tile.layer > Rules.MaxLayer || tile.health <= 0) continue;
                    if (tile.ResourceType != type) continue;
                    var p = new Vector3(x + 0.5f, y + 0.5f, 0f);
                    float d = (p - from).sqrMagnitude;
                    // The strict comparison keeps the first tile found on a tie, that is the
                    // higher row, then the smaller x.
                    if (d < best) { best = d; match = p; }
                }
            }
            // Stored whether a tile was found or not.
            Nearest[type] = match;
            return match;
        }
    }
}
