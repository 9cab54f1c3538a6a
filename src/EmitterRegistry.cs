namespace WarlockMod
{
    using System.Collections.Generic;

    /// <summary>Tracks each emitter that is not locally owned, at most once.</summary>
    internal sealed class EmitterRegistry<T>
    {
        private readonly HashSet<T> tracked = new HashSet<T>();

        /// <summary>
        /// Owned emitters are never tracked. Returns true only the first time a given source is
        /// seen.
        /// </summary>
        internal bool TryTrack(T source, bool owned) { return !owned && tracked.Add(source); }
        internal void Forget(T source) { tracked.Remove(source); }
    }
}
