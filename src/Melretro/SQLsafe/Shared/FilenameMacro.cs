namespace Melretro.SQLsafe.Shared {
    public static class FilenameMacro {
        private static readonly char[] InvalidCharacters = { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };

        /// <summary>
        /// Puts '_' for each character that Windows forbids in a file name, so "SRV\SQL01" becomes
        /// "SRV_SQL01".
        /// </summary>
        public static string ReplaceInvalidCharacters(string name) {
            foreach (char c in InvalidCharacters) {
                name = name.Replace(c, '_');
            }
            return name;
        }
    }
}
