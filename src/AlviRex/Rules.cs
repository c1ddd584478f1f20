using HarmonyLib;
using LanteFen;
using UnityEngine;

namespace AlviRex
{
    // Les restrictions du mode : on ne touche pas au mod principal, on lui
    // pose des curseurs par-dessus pendant le didacticiel.
    internal static class Rules
    {
        public const int MaxLayer = 2;
        public const int MaxLevel = 5;

        public static float BlockedMessageUntil;

        public static bool On => Isolation.Active && Game.Instance != null && !Game.Instance._runEnded;
    }

    // Profondeur plafonnée : rien sous la deuxième couche.
    [HarmonyPatch(typeof(BlockManager), nameof(BlockManager.ModifyTileDurability))]
    internal static class LayerLimitPatch
    {
        static bool Prefix(BlockManager __instance, Vector3Int position, ref bool __result)
        {
            // Outside the tutorial every patch here lets the original run unchanged; On also turns
            // false once the run has ended.
            if (!Rules.On) return true;
            var tile = __instance.GetTile(position);
            // Tiles on layers 0 to MaxLayer, or missing tiles, dig normally; anything deeper is
            // refused.
            if (tile == null || tile.layer <= Rules.MaxLayer) return true;
            // Shows the blocked message for 2.5 seconds of unscaled time, so pausing does not
            // freeze or stretch it.
            Rules.BlockedMessageUntil = Time.unscaledTime + 2.5f;
            // Skipping the original with __result false reports to the caller that the tile was
            // not damaged.
            __result = false;
            return false;
        }
    }

    // Le gain d'XP du joueur est plafonné : le niveau ne dépasse pas 5.
    [HarmonyPatch(typeof(RunXPManager), nameof(RunXPManager.AddXP))]
    internal static class XpCapPatch
    {
        /// <summary>
        /// At level MaxLevel or above the XP is dropped outright, so the player cannot bank XP to
        /// spend after the cap.
        /// </summary>
        static bool Prefix(RunXPManager __instance) => !Rules.On || __instance._level < Rules.MaxLevel;
    }

    [HarmonyPatch(typeof(RunXPManager), nameof(RunXPManager.ApplyXP))]
    internal static class XpApplyCapPatch
    {
        /// <summary>
        /// Same cap on the applying step, in case XP reaches it by another path than AddXP.
        /// </summary>
        static bool Prefix(RunXPManager __instance) => !Rules.On || __instance._level < Rules.MaxLevel;
    }

    [HarmonyPatch(typeof(RunXPManager), nameof(RunXPManager.LevelUp))]
    internal static class LevelCapPatch
    {
        /// <summary>
        /// Last guard: even if XP is stored, the level never passes MaxLevel while the tutorial
        /// runs.
        /// </summary>
        static bool Prefix(RunXPManager __instance) => !Rules.On || __instance._level < Rules.MaxLevel;
    }

    // Le compteur de minerais ne compte que ceux minés par le joueur.
    [HarmonyPatch(typeof(BlockManager), nameof(BlockManager.ModifyTileDurability))]
    internal static class MiningScopePatch
    {
        /// <summary>
        /// Nesting counter rather than a flag, so a reentrant player dig does not clear the scope
        /// early; stays 0 outside player digs.
        /// </summary>
        internal static int Depth;

        /// <summary>
        /// Runs beside LayerLimitPatch on the same method; __state carries the player check to the
        /// postfix.
        /// </summary>
        static void Prefix(Driller driller, out bool __state)
        {
            __state = driller.IsPlayer();
            if (__state) Depth++;
        }

        static void Postfix(bool __state)
        {
            if (__state) Depth--;
        }
    }

    // Un bloc cassé par le joueur compte pour le premier objectif.
    [HarmonyPatch(typeof(BlockManager), nameof(BlockManager.ModifyTileDurability))]
    internal static class BlocksPatch
    {
        /// <summary>
        /// Counts a tile that the player damaged and that is now gone or at health 0 or below.
        /// </summary>
        static void Postfix(BlockManager __instance, Vector3Int position, Driller driller, bool __result)
        {
            if (!Rules.On || !__result || !driller.IsPlayer()) return;
            var tile = __instance.GetTile(position);
            if (tile == null || tile.health <= 0) Progress.Blocks++;
        }
    }

    // Choisir une perk valide le dernier objectif.
    [HarmonyPatch(typeof(RunXPManager), nameof(RunXPManager.ChoosePerk))]
    internal static class PerkPatch
    {
        static void Postfix()
        {
            if (Rules.On) Progress.PerkChosen = true;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GiveResource))]
    internal static class MinedPatch
    {
        static void Postfix(ResourceType resourceType, int quantity)
        {
            // Only resources given while a player dig is on the stack count, so pickups from other
            // sources do not advance ore objectives.
            if (Rules.On && MiningScopePatch.Depth > 0 && quantity > 0) Progress.OnMined(resourceType, quantity);
        }
    }
}
