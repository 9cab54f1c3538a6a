/*
 * Detonates cursed victims one at a time without nesting. A victim is queued only if eligible and
 * still in the cursed set, and removing it there means it is handled once. The outermost call
 * drains the queue; calls made from inside detonate only enqueue.
 */
namespace WarlockMod
{
    using System;
    using System.Collections.Generic;

    /// <summary>Removes cursed enemies before a synchronous death event can re-enter.</summary>
    internal sealed class CurseDetonations<T>
    {
        private readonly Queue<T> pending = new Queue<T>();
        private bool processing;

        internal void TryQueue(T victim, ISet<T> cursed, bool eligible, Action<T> detonate)
        {
            if (!eligible || !cursed.Remove(victim))
            {
                return;
            }

            pending.Enqueue(victim);
            // A call made while the loop is running returns here, and the running loop picks up
            // the new victim.
            if (processing)
            {
                return;
            }

            processing = true;
            try
            {
                while (pending.Count > 0)
                {
                    detonate(pending.Dequeue());
                }
            }
            finally
            {
                // If detonate throws, the remaining victims are dropped without detonating; they
                // have already been removed from the cursed set.
                pending.Clear();
                processing = false;
            }
        }
    }
}
