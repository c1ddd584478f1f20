using System.Collections.Generic;
using UnityEngine;

namespace LanteFen
{
    // Agrandit la portée des lumières du joueur.
    internal static class PlayerLight
    {
        // emitter -> appartient au joueur (aucune construction parente)
        private static readonly Dictionary<nint, bool> IsPlayerEmitter = new Dictionary<nint, bool>();
        private static readonly List<nint> Scaled = new List<nint>(8);

        // Agrandit la portée d'une LightEmitter en mettant à l'échelle chacun de
        // ses rendus et masques, une seule fois par transform et par appel.
        public static void Scale(LightEmitter emitter, float multiplier)
        {
            // Whether an emitter belongs to the player is worked out once per emitter pointer and
            // then cached for good. An emitter with a Build anywhere above it is never scaled.
            if (!IsPlayerEmitter.TryGetValue(emitter.Pointer, out bool mine))
            {
                mine = emitter.GetComponentInParent<Build>() == null;
                IsPlayerEmitter[emitter.Pointer] = mine;
            }

            if (!mine)
            {
                return;
            }

            // The list is cleared on every call, so a transform shared by several fields is scaled
            // once per call. Repeated calls still compound, e.g. 1.5 twice gives 2.25.
            Scaled.Clear();
            Apply(emitter.lightRenderer, multiplier);
            Apply(emitter.smallLightRenderer, multiplier);
            Apply(emitter.smallMask, multiplier);
            Apply(emitter.bigMask, multiplier);
            Apply(emitter.shadowMask, multiplier);
            Apply(emitter.backgroundMask, multiplier);
        }

        private static void Apply(Component component, float multiplier)
        {
            if (component == null)
            {
                return;
            }

            Transform transform = component.transform;
            if (Scaled.Contains(transform.Pointer))
            {
                return;
            }

            Scaled.Add(transform.Pointer);
            transform.localScale = transform.localScale * multiplier;
        }
    }
}
