// Stand-in for the Windows host: replaces the Windows performance counter (System.Diagnostics,
// from the System.Diagnostics.PerformanceCounter package) on platforms other than Windows, for the
// one counter the agent reads: Processor / % Processor Time / _Total, computed from /proc/stat.
namespace System.Diagnostics
{
    public class PerformanceCounter : IDisposable
    {
        private long _lastBusy;
        private long _lastTotal;

        public PerformanceCounter(string categoryName, string counterName, string instanceName) { }

        /// <summary>
        /// The share of non-idle CPU time since the previous call, in percent; the first call
        /// gives 0, as a new rate counter does on Windows.
        /// </summary>
        public float NextValue()
        {
            // The first line of /proc/stat sums every CPU: user nice system idle iowait irq softirq steal ...
            var ticks = File.ReadLines("/proc/stat").First()
                .Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(8).Select(long.Parse).ToArray();
            var total = ticks.Sum();
            var busy = total - ticks[3] - ticks[4];

            var value = _lastTotal == 0 || total == _lastTotal ? 0f : 100f * (busy - _lastBusy) / (total - _lastTotal);
            _lastBusy = busy;
            _lastTotal = total;
            return value;
        }

        public void Dispose() { }
    }
}
