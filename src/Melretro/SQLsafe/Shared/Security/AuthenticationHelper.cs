using System.Runtime.InteropServices;

namespace Melretro.SQLsafe.Shared.Security {
    /// <summary>
    /// Connects the share of a UNC backup path with the operation's Windows account, so the engine
    /// can open the backup files. Local paths need nothing.
    /// </summary>
    public static class AuthenticationHelper {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class NetResource {
            public int Scope;
            public int Type = 1; // RESOURCETYPE_DISK
            public int DisplayType;
            public int Usage;
            public string LocalName;
            public string RemoteName;
            public string Comment;
            public string Provider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(NetResource netResource, string password, string username, int flags);

        public static void InitWNet(string path, string username, string password) {
            if (string.IsNullOrEmpty(username) || !path.StartsWith(@"\\")) {
                return;
            }
            // \\server\share\folder\file.bak connects \\server\share
            string[] parts = path.Substring(2).Split('\\');
            NetResource resource = new NetResource();
            resource.RemoteName = parts.Length > 1 ? string.Format(@"\\{0}\{1}", parts[0], parts[1]) : path;
            int result = WNetAddConnection2(resource, password, username, 0);
            if (result != 0) {
                Logger.ErrorFormat("Could not connect \"{0}\" as {1}: error {2}.", resource.RemoteName, username, result);
            }
        }
    }
}
