/*
 * Sets up and drives instant restore tests against a FilterServer. Backup writes zero-filled files
 * into a per-instance temp folder, Request turns their paths into a restore request, and Send
 * pairs that request with an engine config and hands both to a server from StartServer. WaitForEnd
 * then polls the returned operation id, and MetadataFiles lists what the server wrote under
 * MetadataLocation, which lies inside Folder.
 */
using System;
using System.IO;
using System.Threading;
using Melretro.SQLsafe.Service.Filter;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace FilterService.Tests {
    /// <summary>
    /// Builds what the backup service sends: a temp folder with backup files, a started server
    /// and instant restore requests. OperationManager is static, so every test class that uses it
    /// is in this one collection, which runs its tests one at a time.
    /// </summary>
    internal sealed class TestRequests {
        public const string Collection = "OperationManager";

        /// <summary>
        /// A fresh GUID in "N" format, 32 hex digits with no hyphens, keeps each instance's files
        /// apart from other tests under the shared temp subfolder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "FilterServiceTests", Guid.NewGuid().ToString("N"));

        public string MetadataLocation {
            get { return Path.Combine(Folder, "Metadata"); }
        }

        /// <summary>
        /// The server is already started when returned, and its metadata goes under this instance's
        /// MetadataLocation.
        /// </summary>
        public FilterServer StartServer() {
            ServiceConfig config = new ServiceConfig();
            config.MetadataLocation = MetadataLocation;
            config.ProgressStatusInterval = 1;
            config.FilterDrive = "X:";
            FilterServer server = new FilterServer(config);
            server.Start();
            return server;
        }

        public string Backup(string name, int size) {
            string path = Path.Combine(Folder, name);
            // The folder is created on the first call, so no setup step is needed. A file with the
            // same name is overwritten, size 0 gives an empty file, and a negative size throws
            // OverflowException.
            Directory.CreateDirectory(Folder);
            File.WriteAllBytes(path, new byte[size]);
            return path;
        }

        /// <summary>
        /// The first file is the full backup, the others are log backups.
        /// </summary>
        public static InstantRestoreOperationConfig Request(string instanceName, string databaseName, params string[] files) {
            InstantRestoreOperationConfig config = new InstantRestoreOperationConfig();
            config.CompleteServerInstanceName = instanceName;
            config.DatabaseName = databaseName;
            config.WindowsUsername = "restorer";
            config.WindowsPassword = "S3cret-Pa55";
            // Each file becomes its own media set, so ("a.bak", "b.trn", "c.trn") gives three sets
            // typed Full, Log, Log. With no files, no media sets are added.
            for (int i = 0; i < files.Length; i++) {
                MediaSetInfo mediaSet = new MediaSetInfo();
                mediaSet.BackupType = i == 0 ? BackupType.Full : BackupType.Log;
                mediaSet.AllBackupFiles.Add(files[i]);
                config.MediaSets.Add(mediaSet);
            }
            return config;
        }

        public static EngineOperationConfig Engine(InstantRestoreOperationConfig config, SqlServerVersionMajor version = SqlServerVersionMajor.SqlServer2005) {
            EngineOperationConfig engineConfig = new EngineOperationConfig();
            // Each call makes a new GUID, so calling Engine twice for one request gives two
            // different operation ids.
            engineConfig.OperationGuid = Guid.NewGuid();
            engineConfig.CompleteServerInstanceNameCanonical = config.CompleteServerInstanceName;
            engineConfig.OperationConfig = config;
            engineConfig.NumberOfWorkerThreads = 1;
            engineConfig.SqlServerVersionMajor = version;
            return engineConfig;
        }

        public static Guid Send(FilterServer server, InstantRestoreOperationConfig config) {
            return server.InstantRestore(config, Engine(config));
        }

        /// <summary>
        /// Waits up to 30 seconds for the operation to leave InProgress.
        /// </summary>
        public static OperationStatusCode WaitForEnd(FilterServer server, Guid operationGuid, out string outputText) {
            OperationStatusCode status;
            DateTime limit = DateTime.UtcNow.AddSeconds(30);
            do {
                // Sleeping before the first query means at least 200 ms pass. On timeout the
                // method returns InProgress, and outputText holds the last query's text.
                Thread.Sleep(200);
                server.GetOperationStatus(operationGuid, out outputText, out status);
            } while (status == OperationStatusCode.InProgress && DateTime.UtcNow < limit);
            return status;
        }

        public string[] MetadataFiles() {
            // Subfolders are searched too. If the server has not created the metadata folder yet,
            // this throws DirectoryNotFoundException.
            return Directory.GetFiles(MetadataLocation, "*.InstantRestore", SearchOption.AllDirectories);
        }
    }
}
