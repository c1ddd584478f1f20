using System.Linq;
using UnityEngine;
using LanteFen;

namespace AlviRex
{
    // Capacité du sac du joueur, surcharge en cours et ralentissement qui en découle.
    internal static class Bag
    {
        /// <summary>
        /// 0 when no upgrade manager exists; Overflow then reports no overload.
        /// </summary>
        public static int Capacity => UpgradeManager.Instance != null ? (int)UpgradeManager.Instance.GetValue(UpgradeType.PlayerSatchelCapacity) : 0;
        public static int Carried(Game game) => game?.player != null ? game.player.CurrentCapacity() : 0;

        // 0 à 1 : proportion du contenu au-delà de la capacité.
        public static float Overflow(Game game)
        {
            int cap = Capacity;
            // Example: capacity 20 carrying 30 gives 10 / 20 = 0.5; carrying under capacity gives
            // 0.
            return cap > 0 ? Mathf.Max(0, Carried(game) - cap) / (float)cap : 0f;
        }

        /// <summary>
        /// Maps overflow 0 to 1 onto a factor from 1 to 4; 0.5 gives 2.5, and anything past 1 stays
        /// at 4.
        /// </summary>
        public static float Slowdown(float overflow) => Mathf.Lerp(1f, 4f, Mathf.Clamp01(overflow));

        // Conteneur le plus proche du joueur : le conteneur principal ou un
        // autre conteneur qui n'est pas plein.
        public static Vector3? DepositTarget(Game game)
        {
            if (game?.player == null) return null;
            var from = game.player.transform.position;
            // The main container is proposed even when full; it is the starting candidate.
            Vector3? best = game.mainContainer != null
                ? new Vector3(game.mainContainer.Position.x + 0.5f, game.mainContainer.Position.y + 0.5f, 0f)
                : null;
            float bestD = best.HasValue ? (best.Value - from).sqrMagnitude : float.MaxValue;
            var bm = BuildManager.Instance;
            if (bm != null)
            {
                var builds = bm.builds;
                for (int i = 0; i < builds.Count; i++)
                {
                    var other = builds[i];
                    if (other == null || other.BuildType != BuildType.Container) continue;
                    // Full secondary containers are skipped; the main one is excluded here because
                    // it was already considered.
                    if (other.TryCast<MainContainer>() != null || other.IsFull()) continue;   // principal déjà proposé
                    var p = new Vector3(other.Position.x + 0.5f, other.Position.y + 0.5f, 0f);
                    float d = (p - from).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = p; }
                }
            }
            return best;
        }
    }
}
