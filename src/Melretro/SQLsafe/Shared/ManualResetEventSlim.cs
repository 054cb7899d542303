using System.Threading;

namespace Melretro.SQLsafe.Shared {
    /// <summary>
    /// A manual reset event with a timed wait that tells whether it was set.
    /// </summary>
    public sealed class ManualResetEventSlim {
        private readonly ManualResetEvent resetEvent = new ManualResetEvent(false);

        public void Set() {
            resetEvent.Set();
        }

        public void Reset() {
            resetEvent.Reset();
        }

        public bool WaitOne(int milliseconds) {
            return resetEvent.WaitOne(milliseconds);
        }
    }
}
