using System.Threading;

namespace Melretro.SQLsafe.Shared {
    public static class ThreadSpawner {
        /// <summary>
        /// Starts a named background thread, which does not keep the process alive.
        /// </summary>
        public static Thread StartBackground(string name, ThreadStart start) {
            Thread thread = new Thread(start);
            thread.Name = name;
            thread.IsBackground = true;
            thread.Start();
            return thread;
        }
    }
}
