using System;

namespace Melretro.SQLsafe.Shared {
    /// <summary>
    /// Argument checks and a hash of several values that is the same in every run of the program,
    /// so names built from it (metadata file names) can be computed again after a restart.
    /// </summary>
    public static class ArgumentHelper {
        public static void AssertNotNull(object value, string name) {
            if (value == null) {
                throw new ArgumentNullException(name);
            }
        }

        public static void AssertNotNullOrEmpty(string value, string name) {
            AssertNotNull(value, name);
            if (value.Length == 0) {
                throw new ArgumentException("The value must not be empty.", name);
            }
        }

        public static int GetHashCode(params object[] values) {
            int hash = 17;
            foreach (object value in values) {
                hash = unchecked(hash * 31 + GetStableHashCode(value));
            }
            return hash;
        }

        private static int GetStableHashCode(object value) {
            string text = value as string;
            if (text == null) {
                return value == null ? 0 : value.GetHashCode();
            }
            // FNV-1a over the characters; string.GetHashCode may differ between runs.
            uint hash = 2166136261;
            foreach (char c in text) {
                hash = unchecked((hash ^ c) * 16777619);
            }
            return unchecked((int)hash);
        }
    }
}
