using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LanteFen;

namespace AlviRex
{
    // État du didacticiel : compteurs et étapes franchies.
    internal static class Progress
    {
        public static int Blocks;
        public static readonly Dictionary<ResourceType, int> Mined = new Dictionary<ResourceType, int>();
        public static bool PerkChosen;
        public static bool VisitedComputer;
        public static bool HadFurnace;      // le joueur a un four (sac ou posé)
        public static bool FurnaceLoaded;   // minerai dans un four ou lingot produit
        // Les combustibles comptés : charbon ou mieux.
        public static readonly ResourceType[] Fuels =
        {
            ResourceType.Coal, ResourceType.MetallurgicalCoal, ResourceType.Cryovex, ResourceType.Pyrolytic,
        };

        public static void Reset()
        {
            Blocks = 0;
            Mined.Clear();
            PerkChosen = false;
            VisitedComputer = false;
            HadFurnace = false;
            FurnaceLoaded = false;
        }

        /// <summary>
        /// Adds to the running total; a type seen for the first time starts from 0.
        /// </summary>
        public static void OnMined(ResourceType type, int quantity) => Mined[type] = Count(type) + quantity;
        public static int Count(ResourceType type) => Mined.TryGetValue(type, out var n) ? n : 0;
        /// <summary>
        /// Sums every fuel type, so 2 coal and 1 cryovex give 3.
        /// </summary>
        public static int FuelCount => Fuels.Sum(Count);
    }
}
