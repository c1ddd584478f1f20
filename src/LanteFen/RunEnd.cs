using UnityEngine;

namespace LanteFen
{
    // Fin du run dans la trame courante.
    internal static class RunEnd
    {
        // Le chrono du run est écoulé et la prochaine seconde tombe cette trame.
        public static bool WillEndThisFrame(Game game)
        {
            // Example: timer at 0, tick 0.98 and a delta of 0.03 reach 1, so the run ends this
            // frame.
            return game != null
                && !game._runEnded
                && !game.paused
                && game.started
                && game._runTimer <= 0f
                && (game._runTimerTick + Time.deltaTime) >= 1f;
        }
    }
}
