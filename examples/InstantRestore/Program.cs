/*
 * Runs an instant restore from the command line against a filter service hosted in this process,
 * with its metadata in a "Metadata" folder next to the program. It builds one media set per backup
 * file: the first is the full backup and the rest are logs, each read from backup set 1. It sends
 * the request with a new operation GUID and one worker thread, then polls the status once a second
 * until it leaves InProgress. It prints the final output, stops the server and exits with 0 only
 * on Success.
 */
using System;
using System.IO;
using System.Threading;
using Melretro.SQLsafe.Service.Filter;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace InstantRestore {
    /// <summary>
    /// Does the backup service's part: sends one instant restore request to the filter service
    /// and follows its status to the end.
    /// </summary>
    internal static class Program {
        private static int Main(string[] args) {
            // The instance, the database and at least the full backup are required.
            if (args.Length < 3) {
                Console.WriteLine("Usage: InstantRestore.exe INSTANCE DATABASE FULL_BACKUP [LOG_BACKUP...]");
                return 1;
            }

            ServiceConfig serviceConfig = new ServiceConfig();
            serviceConfig.MetadataLocation = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Metadata");
            serviceConfig.ProgressStatusInterval = 1;
            // Mounts are made on this drive, so the output names a path under "X:\".
            serviceConfig.FilterDrive = "X:";
            FilterServer server = new FilterServer(serviceConfig);
            server.Start();

            InstantRestoreOperationConfig operationConfig = new InstantRestoreOperationConfig();
            operationConfig.CompleteServerInstanceName = args[0];
            operationConfig.DatabaseName = args[1];
            for (int i = 2; i < args.Length; i++) {
                MediaSetInfo mediaSet = new MediaSetInfo();
                mediaSet.BackupType = i == 2 ? BackupType.Full : BackupType.Log;
                mediaSet.BackupSetIndex = 1;
                // The path is made absolute from this process's current directory.
                mediaSet.AllBackupFiles.Add(Path.GetFullPath(args[i]));
                operationConfig.MediaSets.Add(mediaSet);
            }

            EngineOperationConfig engineConfig = new EngineOperationConfig();
            engineConfig.OperationGuid = Guid.NewGuid();
            engineConfig.StartTime = DateTime.Now;
            // The instance name is upper-cased here. In the tests, "SRV" and "srv" name the same
            // instance.
            engineConfig.CompleteServerInstanceNameCanonical = args[0].ToUpperInvariant();
            engineConfig.OperationConfig = operationConfig;
            engineConfig.NumberOfWorkerThreads = 1;
            engineConfig.SqlServerVersionMajor = SqlServerVersionMajor.SqlServer2005;

            Guid operationGuid = server.InstantRestore(operationConfig, engineConfig);
            string outputText;
            OperationStatusCode status;
            while (true) {
                server.GetOperationStatus(operationGuid, out outputText, out status);
                Console.WriteLine("Status: {0}", status);
                // Success, Failure and OperationCanceledByUser all end the loop.
                if (status != OperationStatusCode.InProgress) {
                    break;
                }
                Thread.Sleep(1000);
            }
            Console.WriteLine(outputText);
            server.Stop();
            return status == OperationStatusCode.Success ? 0 : 1;
        }
    }
}
