using System;
using System.Text;
using System.Security.Permissions;
using Melretro.SQLsafe.Service.Filter.InstantRestore;
using Melretro.SQLsafe.Service.Filter.XBlade;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Security;
using Melretro.SQLsafe.Shared.Service.Backup;
using NativeInterop;

namespace NativeIO {
    public sealed partial class MountSession : IDisposable {
        private IntPtr XBHydrateHandle;
        private string[] restoreOperationMessages;
        public string MountPath;

        /// <summary>
        /// Builds the native mount info: one backup entry per media set in list order, then the
        /// target, credentials and tuning. Throws XBException if the native handle cannot be
        /// allocated.
        /// </summary>
        internal MountSession(HydrateOperationConfig operation, string XBMountInfoHandle) {
            ArgumentHelper.AssertNotNull(operation, "operation");

            XBHydrateHandle = BackupNativeMethods.AllocateMountInfo();
            if (XBHydrateHandle == IntPtr.Zero) {
                string errorMessage = null;
                throw new XBException("Failed to create XBlade MountInfo.", errorMessage);
            }

            for (int backupFileIndex = 0; backupFileIndex < operation.MediaSets.Count; backupFileIndex++) {
                // for each backup set, add DBData/Filegroup/Log, BackupFile(s), Move statements, and With statement
                BackupNativeMethods.BuildBackupInfoFromSet(XBHydrateHandle,
                                                           (int)operation.MediaSets[backupFileIndex].BackupType + 1, operation.MediaSets[backupFileIndex].BackupSetIndex,
                                                           operation.MediaSets[backupFileIndex].EncryptionPrivateKey, string.Empty);

                foreach (string file in operation.MediaSets[backupFileIndex].AllBackupFiles) {
                    // This runs for every file before the file is registered, using the
                    // operation's Windows account.
                    AuthenticationHelper.InitWNet(file, operation.WindowsUsername, operation.WindowsPassword);
                    BackupNativeMethods.AddBackupSetFilename(XBHydrateHandle, operation.MediaSets[backupFileIndex].BackupType.ToString(), file);
                }

                if (operation.MediaSets[backupFileIndex].DatabaseFiles.Count > 0) {
                    foreach (string moveString in MediaSetInfo.GetMoveStrings(operation.MediaSets[backupFileIndex])) {
                        // AddWith takes a 1-based set number, so set i is passed as i + 1.
                        BackupNativeMethods.AddWith(XBHydrateHandle, (backupFileIndex + 1), moveString);
                    }
                }

                // This needs WithKeywords to hold exactly one entry per media set, which the
                // config constructor builds. Empty entries are skipped.
                if (!string.IsNullOrEmpty(operation.WithKeywords[backupFileIndex])) {
                    BackupNativeMethods.AddWith(XBHydrateHandle, (backupFileIndex + 1), operation.WithKeywords[backupFileIndex]);
                }
            }

            // now configure the handle
            BackupNativeMethods.SetGuid(XBHydrateHandle, operation.RestoreOperationGuid.ToString());
            Logger.DebugFormat("SetGuid to : {0}", operation.RestoreOperationGuid.ToString());
            // The target instance is only set for named instances, meaning a name with a
            // backslash. A default instance leaves it unset.
            if (operation.InstanceName.Contains("\\")) {
                BackupNativeMethods.SetTargetInstance(XBHydrateHandle, SqlServerHelper.GetInstanceName(operation.InstanceName));
            }

            BackupNativeMethods.SetTargetDatabase(XBHydrateHandle, operation.DatabaseName);
            BackupNativeMethods.SetFilterDrive(XBHydrateHandle, XBMountInfoHandle);

            BackupNativeMethods.SetMaxTransferSize(string.Empty, 0);

            // add windows credentials if present
            if (!string.IsNullOrEmpty(operation.WindowsPassword)) {
                BackupNativeMethods.SetFileAccessAccount(XBHydrateHandle, operation.WindowsUsername, operation.WindowsPassword);
            }

            // The first argument is true when I/O retry is enabled.
            BackupNativeMethods.SetIORetryThresholds(XBHydrateHandle,
                                                     operation.IoErrorRetrySettings.IsDisabled == false,
                                                     (int)operation.IoErrorRetrySettings.RetryInterval,
                                                     (int)operation.IoErrorRetrySettings.RetrySeconds,
                                                     (int)operation.IoErrorRetrySettings.TotalRetrySeconds);

            BackupNativeMethods.SetNumberOfWorkerThreads(XBHydrateHandle, operation.NumberOfWorkerThreads);
        }

        /// <summary>
        /// Hands the mount info to the engine. MountPath then holds the mount's key; a failed mount
        /// throws XBException with the engine's error text.
        /// </summary>
        public void Mount() {
            StringBuilder mountKey = new StringBuilder(1024);
            if (!BackupNativeMethods.WrapMount(XBHydrateHandle, mountKey, mountKey.Capacity)) {
                string errorMessage = null;
                throw new XBException("Failed to mount the backup files.", errorMessage);
            }
            MountPath = mountKey.ToString();
        }

        ~MountSession() {
            Dispose(false);
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing) {
            if (XBHydrateHandle != IntPtr.Zero) {
                BackupNativeMethods.FreeMountInfo(XBHydrateHandle);
                XBHydrateHandle = IntPtr.Zero;
            }
        }
    }
}
