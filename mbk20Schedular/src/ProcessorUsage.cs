using System.Diagnostics;
using System.Threading;

namespace mbk20_Schedular
{
    /// <summary>
    /// The machine's CPU use in percent.
    /// </summary>
    public class ProcessorUsage
    {
        private PerformanceCounter counter = new PerformanceCounter("Processor", "% Processor Time", "_Total");

        /// <summary>
        /// The counter's first reading is always 0, so it reads twice, a second apart.
        /// </summary>
        public float GetCurrentValue()
        {
            counter.NextValue();
            Thread.Sleep(1000);
            return counter.NextValue();
        }
    }
}
