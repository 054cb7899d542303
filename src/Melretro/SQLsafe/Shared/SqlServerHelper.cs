namespace Melretro.SQLsafe.Shared {
    /// <summary>
    /// Splits a "host\instance" name. A default instance is named by its host alone.
    /// </summary>
    public static class SqlServerHelper {
        public static string GetHostName(string instanceName) {
            int separator = instanceName.IndexOf('\\');
            return separator < 0 ? instanceName : instanceName.Substring(0, separator);
        }

        public static string GetInstanceName(string instanceName) {
            int separator = instanceName.IndexOf('\\');
            return separator < 0 ? string.Empty : instanceName.Substring(separator + 1);
        }
    }
}
