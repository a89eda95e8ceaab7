using System;

namespace Ufida.T.EAP.Scheduling
{
    /// <summary>
    /// Work that a Scheduler runs at the times it was loaded for.
    /// </summary>
    [Serializable]
    public abstract class SchedulingUnit
    {
        /// <summary>
        /// The scheduler the unit was last loaded into.
        /// </summary>
        [NonSerialized]
        internal Scheduler loadedInto;

        public abstract void run();

        /// <summary>
        /// Takes the unit out of its scheduler, so that it no longer runs at the times it was
        /// loaded for; it can be loaded again.
        /// </summary>
        public void Cancel()
        {
            Scheduler current = loadedInto;
            if (current != null)
                current.remove(this);
        }
    }
}
