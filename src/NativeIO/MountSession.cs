/*
 * Turns a HydrateOperationConfig into a native mount-info handle and mounts the backup files
 * through BackupNativeMethods. The constructor allocates the handle and adds each media set's
 * backup info, files, move statements and WITH options. It then sets the GUID, target, filter
 * drive, credentials, retry and thread settings. Mount must come after that and stores the
 * returned key in MountPath. Dispose or the finalizer frees the handle, after which it is zeroed.
 */
using System;
using System.Text;
using Melretro.SQLsafe.Service.Filter.InstantRestore;
using Melretro.SQLsafe.Service.Filter.XBlade;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Security;
using Melretro.SQLsafe.Shared.Service.Backup;
using NativeInterop;

namespace NativeIO {
    public sealed partial class MountSession : IDisposable {
        /// <summary>
        /// Native handle owned by this instance; IntPtr.Zero means not allocated or already freed.
        /// </summary>
        private IntPtr mountInfoHandle;
        private string[] restoreOperationMessages;
        public string MountPath;

        internal MountSession(HydrateOperationConfig config, string filterDrive) {
            ArgumentHelper.AssertNotNull(config, "config");

            mountInfoHandle = BackupNativeMethods.AllocateMountInfo();
            if (mountInfoHandle == IntPtr.Zero) {
                throw new XBException("Failed to create XBlade MountInfo.", null);
            }

            // Media sets are numbered from one on the native side: index 0 is passed to AddWith as
            // 1, and the BackupType value is shifted by one the same way.
            for (int mediaSetIndex = 0; mediaSetIndex < config.MediaSets.Count; mediaSetIndex++) {
                // for each backup set, add DBData/Filegroup/Log, BackupFile(s), Move statements, and With statement
                BackupNativeMethods.BuildBackupInfoFromSet(mountInfoHandle,
                                                           (int)config.MediaSets[mediaSetIndex].BackupType + 1, config.MediaSets[mediaSetIndex].BackupSetIndex,
                                                           config.MediaSets[mediaSetIndex].EncryptionPrivateKey, string.Empty);

                foreach (string file in config.MediaSets[mediaSetIndex].AllBackupFiles) {
                    // Called with the configured account for each file before it is added, so
                    // every path is prepared with the same credentials.
                    AuthenticationHelper.InitWNet(file, config.WindowsUsername, config.WindowsPassword);
                    BackupNativeMethods.AddBackupSetFilename(mountInfoHandle, config.MediaSets[mediaSetIndex].BackupType.ToString(), file);
                }

                if (config.MediaSets[mediaSetIndex].DatabaseFiles.Count > 0) {
                    foreach (string moveString in MediaSetInfo.GetMoveStrings(config.MediaSets[mediaSetIndex])) {
                        BackupNativeMethods.AddWith(mountInfoHandle, (mediaSetIndex + 1), moveString);
                    }
                }

                // Relies on WithKeywords having one entry per media set in the same order; empty
                // entries are skipped rather than passed as an empty WITH.
                if (!string.IsNullOrEmpty(config.WithKeywords[mediaSetIndex])) {
                    BackupNativeMethods.AddWith(mountInfoHandle, (mediaSetIndex + 1), config.WithKeywords[mediaSetIndex]);
                }
            }

            // now configure the handle
            BackupNativeMethods.SetGuid(mountInfoHandle, config.RestoreOperationGuid.ToString());
            Logger.DebugFormat("SetGuid to : {0}", config.RestoreOperationGuid);
            // Only a name containing a backslash sets the target instance, using the part
            // SqlServerHelper extracts; a name without one leaves it unset.
            if (config.InstanceName.Contains("\\")) {
                BackupNativeMethods.SetTargetInstance(mountInfoHandle, SqlServerHelper.GetInstanceName(config.InstanceName));
            }

            BackupNativeMethods.SetTargetDatabase(mountInfoHandle, config.DatabaseName);
            BackupNativeMethods.SetFilterDrive(mountInfoHandle, filterDrive);

            BackupNativeMethods.SetMaxTransferSize(string.Empty, 0);

            // add windows credentials if present
            if (!string.IsNullOrEmpty(config.WindowsPassword)) {
                BackupNativeMethods.SetFileAccessAccount(mountInfoHandle, config.WindowsUsername, config.WindowsPassword);
            }

            BackupNativeMethods.SetIORetryThresholds(mountInfoHandle,
                                                     !config.IoErrorRetrySettings.IsDisabled,
                                                     config.IoErrorRetrySettings.RetryInterval,
                                                     config.IoErrorRetrySettings.RetrySeconds,
                                                     config.IoErrorRetrySettings.TotalRetrySeconds);

            BackupNativeMethods.SetNumberOfWorkerThreads(mountInfoHandle, config.NumberOfWorkerThreads);
        }

        /// <summary>
        /// Hands the mount info to the engine. MountPath then holds the mount's key; a failed mount
        /// throws XBException with the engine's error text.
        /// </summary>
        public void Mount() {
            StringBuilder mountKey = new StringBuilder(1024);
            if (!BackupNativeMethods.WrapMount(mountInfoHandle, mountKey, mountKey.Capacity)) {
                throw new XBException("Failed to mount the backup files.", null);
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

        /// <summary>
        /// Zeroing the handle after freeing makes repeated Dispose calls and a later finalizer run
        /// do nothing.
        /// </summary>
        private void Dispose(bool disposing) {
            if (mountInfoHandle != IntPtr.Zero) {
                BackupNativeMethods.FreeMountInfo(mountInfoHandle);
                mountInfoHandle = IntPtr.Zero;
            }
        }
    }
}
