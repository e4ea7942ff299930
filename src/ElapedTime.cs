/*
 * Measures the time since the object was made; the stopwatch starts at construction.
 */
using System;
using System.Diagnostics;

namespace mc7webpush
{
    class ElapedTime
    {
        Stopwatch _watch = Stopwatch.StartNew();

        public TimeSpan GetTotalElapsed()
        {
            return _watch.Elapsed;
        }
    }
}
