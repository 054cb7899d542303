using System;
using System.Collections.Generic;

namespace Melretro.SQLsafe.Shared.Service.Backup {
    /// <summary>
    /// One media set of a restore: its backup files and where its database files go.
    /// </summary>
    public interface IMediaSetInfo {
        BackupType BackupType { get; }
        int BackupSetIndex { get; }
        string EncryptionPrivateKey { get; }
        List<string> AllBackupFiles { get; }
        /// <summary>
        /// Logical file name to target path.
        /// </summary>
        Dictionary<string, string> DatabaseFiles { get; }
    }

    [Serializable]
    public sealed class MediaSetInfo : IMediaSetInfo {
        public BackupType BackupType { get; set; }
        public int BackupSetIndex { get; set; }
        public string EncryptionPrivateKey { get; set; }
        public List<string> AllBackupFiles { get; } = new List<string>();
        public Dictionary<string, string> DatabaseFiles { get; } = new Dictionary<string, string>();

        /// <summary>
        /// One "MOVE 'logical' TO 'path'" per database file, single quotes doubled.
        /// </summary>
        public static List<string> GetMoveStrings(IMediaSetInfo mediaSet) {
            List<string> moves = new List<string>();
            foreach (KeyValuePair<string, string> file in mediaSet.DatabaseFiles) {
                moves.Add(string.Format("MOVE '{0}' TO '{1}'", file.Key.Replace("'", "''"), file.Value.Replace("'", "''")));
            }
            return moves;
        }
    }
}
