using System;

namespace Melretro.SQLsafe.Shared {
    /// <summary>
    /// Writes one line per message to standard output with the time and the level.
    /// </summary>
    public static class Logger {
        public static void InfoFormat(string format, params object[] args) {
            Write("INFO", format, args);
        }

        public static void DebugFormat(string format, params object[] args) {
            Write("DEBUG", format, args);
        }

        public static void ErrorFormat(string format, params object[] args) {
            Write("ERROR", format, args);
        }

        private static void Write(string level, string format, object[] args) {
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, level, string.Format(format, args));
        }
    }
}
