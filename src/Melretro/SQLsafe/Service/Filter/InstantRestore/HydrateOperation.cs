/*
 * Runs one instant restore as an operation that OperationManager can save, reload and poll. Start
 * builds a MountSession from the stored config and the filter drive and mounts the media. After
 * that, SendProgressStatus is called repeatedly to ask the native layer whether hydration of the
 * database has finished. Status, times and messages all live in the config object, which Save and
 * Load round-trip so the parameterless constructor can rebuild the operation. When hydration ends,
 * the result is recorded and the operation unregisters itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Melretro.SQLsafe.Service.Filter.XBlade;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using NativeInterop;
using NativeIO;

namespace Melretro.SQLsafe.Service.Filter.InstantRestore {
    /// <summary>
    /// An instant restore: mounts the media sets through the XBlade engine and follows the
    /// hydration of the database until the engine reports it done.
    /// </summary>
    internal sealed class HydrateOperation : IRestartableOperation {
        private HydrateOperationConfig config;
        /// <summary>
        /// This is not part of the saved state, so after Load it stays null until Start runs. Until
        /// then, SendProgressStatus returns early and Cancel skips the removal.
        /// </summary>
        private MountSession mountSession;
        /// <summary>
        /// Volatile so that a write from Shutdown is seen by reads on other threads. Nothing in
        /// this class sets it back to true.
        /// </summary>
        private volatile bool statusEnabled = true;

        /// <summary>
        /// Used by OperationManager.LoadOperations, which then calls Load.
        /// </summary>
        public HydrateOperation() {
        }

        /// <summary>
        /// Only builds the config here; nothing is mounted until Start.
        /// </summary>
        public HydrateOperation(InstantRestoreOperationConfig operationConfig, EngineOperationConfig engineOperationConfig) {
            config = new HydrateOperationConfig(operationConfig, engineOperationConfig);
        }

        public Guid OperationGuid {
            get { return config.OperationGuid; }
        }

        public OperationStatusCode StatusCode {
            get { return config.StatusCode.Value; }
            set { config.StatusCode.Value = value; }
        }

        public RestartableOperationType RestartableOperationType {
            get { return RestartableOperationType.InstantRestore; }
        }

        public string OutputText {
            get {
                // Info lines come first, then warnings. With one of each, the result is two lines;
                // with both lists empty, it is an empty string.
                List<string> lines = new List<string>(config.RestoreInfoMessages);
                lines.AddRange(config.RestoreWarningMessages);
                return string.Join(Environment.NewLine, lines.ToArray());
            }
        }

        /// <summary>
        /// Mounts the media sets. A failure is kept in the output with status Failure and thrown.
        /// </summary>
        public void Start() {
            StatusCode = OperationStatusCode.InProgress;
            // The start time is recorded even if the mount then fails.
            config.StartTime = DateTime.Now;
            try {
                mountSession = new MountSession(config, FilterServer.Instance.ServiceConfig.FilterDrive);
                mountSession.Mount();
            } catch (Exception e) {
                StatusCode = OperationStatusCode.Failure;
                config.RestoreWarningMessages.Add(e.Message);
                // The rethrow keeps the original stack, and the mount message below is added only
                // on success.
                throw;
            }
            config.RestoreInfoMessages.Add(string.Format("Database \"{0}\" on {1} is mounted at \"{2}\".", config.DatabaseName, config.InstanceName, mountSession.MountPath));
        }

        public void SendProgressStatus(int updateInterval) {
            // Nothing is reported once disabled, nor before the mount has succeeded.
            if (!statusEnabled || mountSession == null || mountSession.MountPath == null) {
                return;
            }
            HydrationStatus result;
            // A true return means hydration has ended, and result holds how it ended.
            if (BackupNativeMethods.DatabaseHydrationDone(config.DatabaseName, out result)) {
                config.XBResult.Value = result;
                if (result == HydrationStatus.HYDRATION_SUCCESSFUL) {
                    StatusCode = OperationStatusCode.Success;
                } else {
                    StatusCode = OperationStatusCode.Failure;
                    // The XBException is built only to format the warning text; it is never
                    // thrown.
                    config.RestoreWarningMessages.Add(new XBException(string.Format("Hydration of database \"{0}\" ended with {1}.", config.DatabaseName, result), null).Message);
                }
                config.RestoreOperationEndTime = DateTime.Now;
                // After this the manager no longer tracks the operation, so no further polling
                // reaches it through the manager.
                OperationManager.UnregisterOperation(this);
            } else {
                long total, read;
                BackupNativeMethods.GetPercentComplete(config.DatabaseName, out total, out read);
                // Integer percentage: read 750 of total 1000 gives 75. A total of 0 reports 0
                // instead of dividing by zero.
                Logger.InfoFormat("Hydration of database \"{0}\" is {1}% complete.", config.DatabaseName, total > 0 ? read * 100 / total : 0);
            }
        }

        public void Cancel() {
            if (mountSession != null && mountSession.MountPath != null) {
                BackupNativeMethods.Remove(mountSession.MountPath, false);
            }
            // The status becomes canceled even when there was no mount to remove.
            StatusCode = OperationStatusCode.OperationCanceledByUser;
        }

        public void Shutdown(bool disableStatusSender) {
            // Hydration is paused whether or not a mount exists; status reporting stops only when
            // asked.
            BackupNativeMethods.PauseHydration(config.DatabaseName);
            if (disableStatusSender) {
                statusEnabled = false;
            }
        }

        public byte[] Save() {
            using (MemoryStream stream = new MemoryStream()) {
                // Only config is written, so mountSession and statusEnabled are not kept.
                new BinaryFormatter().Serialize(stream, config);
                return stream.ToArray();
            }
        }

        public void Load(byte[] data) {
            using (MemoryStream stream = new MemoryStream(data)) {
                // Replaces the whole config, so data must hold a serialized
                // HydrateOperationConfig.
                config = (HydrateOperationConfig)new BinaryFormatter().Deserialize(stream);
            }
        }

        public DatabaseCookie GetCookie() {
            return new DatabaseCookie(config.InstanceName, config.DatabaseName, config.IsInstanceCaseSensitive);
        }

        public bool IsMatch(Guid guid) {
            return config.OperationGuid.Equals(guid);
        }

        public CompletionCookie GetCompletionCookie() {
            // Stamped with the current UTC time and carrying the status and output text as they
            // stand at this call.
            return new CompletionCookie(DateTime.UtcNow, GetCookie(), OperationGuid, StatusCode, OutputText);
        }

        public void Dispose() {
            if (mountSession != null) {
                // Releases the mount session only; the status is left unchanged.
                mountSession.Dispose();
            }
        }
    }
}
