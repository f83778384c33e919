/*
 * Abstracts a blocking Sleep for a given TimeSpan.
 */
using System;

namespace GALLANIX.RALDEZO.Common.Threading
{
    public interface IThreadSleeper
    {
        void Sleep(TimeSpan timeout);
    }
}
