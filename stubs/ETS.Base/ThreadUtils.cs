// Stand-in for the maker's base library (ETS.Base): threading helpers.
using System;
using System.Threading.Tasks;

namespace ETS.Base.Utils
{
    /// <summary>
    /// Runs work off the calling thread.
    /// </summary>
    public static class ThreadUtils
    {
        /// <summary>
        /// Starts the action on a thread-pool thread and returns at once; the returned task
        /// completes when the action ends.
        /// </summary>
        public static Task Run(Action action)
        {
            return Task.Run(action);
        }
    }
}
