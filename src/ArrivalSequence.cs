/*
 * Runs a timed descent followed by a one-shot release. Advance adds non-negative time and flags
 * landing once Descent seconds have passed. After landing, it returns true only on the first call
 * with interact pressed.
 */
namespace WarlockMod
{
    using System;

    internal sealed class ArrivalSequence
    {
        internal const float Descent = 1.5f;

        private float elapsed;
        private bool released;

        internal bool Landed { get; private set; }
        internal bool JustLanded { get; private set; }

        internal bool Advance(float delta, bool interactPressed)
        {
            elapsed += Math.Max(0f, delta);
            // Cleared on every call, so JustLanded is true only for the single call that crosses
            // Descent.
            JustLanded = false;
            if (!Landed && elapsed >= Descent)
            {
                Landed = true;
                JustLanded = true;
            }

            if (!Landed || released || !interactPressed)
            {
                return false;
            }

            released = true;
            return true;
        }
    }
}
