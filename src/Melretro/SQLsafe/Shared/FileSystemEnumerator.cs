using System.Collections.Generic;
using System.IO;

namespace Melretro.SQLsafe.Shared {
    /// <summary>
    /// Enumerates a folder by a "folder\pattern" argument, such as Path.Combine(folder, "*.ext").
    /// </summary>
    public static class FileSystemEnumerator {
        public sealed class FileSystemItem {
            private readonly string fullName;

            public FileSystemItem(string fullName) {
                this.fullName = fullName;
            }

            public string FullName {
                get { return fullName; }
            }
        }

        /// <summary>
        /// Returns the names, without their folder, of the subfolders that match.
        /// </summary>
        public static IEnumerable<string> GetDirectoryNames(string folderAndPattern) {
            foreach (string directory in Directory.GetDirectories(Path.GetDirectoryName(folderAndPattern), Path.GetFileName(folderAndPattern))) {
                yield return Path.GetFileName(directory);
            }
        }

        public static IEnumerable<FileSystemItem> GetFiles(string folderAndPattern) {
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(folderAndPattern), Path.GetFileName(folderAndPattern))) {
                yield return new FileSystemItem(file);
            }
        }
    }
}
