/*
 * Captures, at construction, what one instant-restore hydration run needs from an
 * InstantRestoreOperationConfig and an EngineOperationConfig: target database and instance,
 * credentials, media sets, retry and thread settings, and one restore WITH option string per media
 * set. The constructor must fill mediaSets before GetRestoreCommands runs, because that method
 * walks mediaSets to build its list. MountSession later reads MediaSets and WithKeywords by the
 * same index. Status holders wrapped in Sync are shared with other threads, while the plain
 * setters (times, database id, flags) are filled in as the run proceeds.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Encryption;
using Melretro.SQLsafe.Shared.Security;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using NativeInterop;

namespace Melretro.SQLsafe.Service.Filter.InstantRestore {
    /// <summary>
    /// Serializable, so every private field below goes into a serialized copy, including the
    /// password in the form QuickEncrypt produced.
    /// </summary>
    [Serializable]
    internal sealed class HydrateOperationConfig {
        /// <summary>
        /// Created fresh in the constructor, so it differs from restoreOperationGuid, which is
        /// copied from the engine config.
        /// </summary>
        private Guid operationGuid;
        private string instanceName;
        private string instanceNameCanonical;
        private string databaseName;
        private string windowsUsername;
        /// <summary>
        /// Holds the output of EncryptionHelper.QuickEncrypt, not the plain password; read and
        /// write it only through the WindowsPassword property.
        /// </summary>
        private string windowsPassword;
        private DateTime startTime;
        private int utcOffset;
        private int sqlServerDatabaseId;
        private Guid policyGuid;
        private bool isInstanceCaseSensitive;
        private bool sentStartStatus;
        private bool databaseWasDeleted;

        private readonly List<string> mailTo = new List<string>();
        private readonly List<IMediaSetInfo> mediaSets = new List<IMediaSetInfo>();

        // Communication between threads
        /// <summary>
        /// StatusCode stays at OperationCanceledByUser until another thread sets a different code,
        /// so an unfinished run reads as canceled.
        /// </summary>
        private readonly Sync<OperationStatusCode> statusCode = new Sync<OperationStatusCode>(OperationStatusCode.OperationCanceledByUser);
        /// <summary>
        /// Starts at HYDRATION_SUCCESSFUL, so a run counts as successful unless some thread stores
        /// a different status.
        /// </summary>
        private readonly Sync<HydrationStatus> xbStatusCode = new Sync<HydrationStatus>(HydrationStatus.HYDRATION_SUCCESSFUL);

        private Guid restoreOperationGuid;
        private DateTime restoreOperationStartTime;
        private DateTime restoreOperationEndTime;

        private readonly List<string> restoreWarningMessages = new List<string>();
        private readonly List<string> restoreInfoMessages = new List<string>();
        /// <summary>
        /// Replaced in the constructor by the list from GetRestoreCommands; entry i holds the WITH
        /// options for mediaSets[i].
        /// </summary>
        private readonly List<string> withKeywords = new List<string>();
        private readonly IoErrorRetrySettings ioErrorRetrySettings;
        private readonly int numberOfWorkerThreads;

        public HydrateOperationConfig(InstantRestoreOperationConfig operationConfig, EngineOperationConfig engineOperationConfig) {
            restoreOperationGuid = engineOperationConfig.OperationGuid;
            restoreOperationStartTime = engineOperationConfig.StartTime;

            operationGuid = Guid.NewGuid();
            // Must precede the GetRestoreCommands call below, which loops over mediaSets; with the
            // order swapped the WITH list would come back empty.
            mediaSets.AddRange(operationConfig.GetAllMediaSets());
            databaseName = operationConfig.DatabaseName;
            instanceName = operationConfig.CompleteServerInstanceName;
            windowsUsername = operationConfig.WindowsUsername;
            // Goes through the property setter so the field receives the encrypted form.
            WindowsPassword = operationConfig.WindowsPassword;
            policyGuid = operationConfig.PolicyGuid;
            mailTo.AddRange(operationConfig.MailTo);
            instanceNameCanonical = engineOperationConfig.CompleteServerInstanceNameCanonical;
            // Computed by TimeHelper at construction rather than read from either config;
            // UtcOffset can overwrite it later.
            utcOffset = TimeHelper.GetUtcOffsetHours();
            isInstanceCaseSensitive = engineOperationConfig.IsInstanceCaseSensitive;
            databaseWasDeleted = false;
            withKeywords = GetRestoreCommands(operationConfig, engineOperationConfig);
            ioErrorRetrySettings = engineOperationConfig.OperationConfig.IoRetrySettings;
            numberOfWorkerThreads = engineOperationConfig.NumberOfWorkerThreads;

            statusCode.Value = OperationStatusCode.OperationCanceledByUser;
            xbStatusCode.Value = HydrationStatus.HYDRATION_SUCCESSFUL;
        }

        public Guid RestoreOperationGuid {
            get { return restoreOperationGuid; }
        }

        public DateTime RestoreOperationStartTime {
            get { return restoreOperationStartTime; }
            set { restoreOperationStartTime = value; }
        }

        public DateTime RestoreOperationEndTime {
            get { return restoreOperationEndTime; }
            set { restoreOperationEndTime = value; }
        }

        public List<string> RestoreWarningMessages {
            get { return restoreWarningMessages; }
        }

        public List<string> RestoreInfoMessages {
            get { return restoreInfoMessages; }
        }

        public Guid OperationGuid {
            get { return operationGuid; }
        }

        public string DatabaseName {
            get { return databaseName; }
        }

        public string InstanceName {
            get { return instanceName; }
        }

        public string InstanceNameCanonical {
            get { return instanceNameCanonical; }
        }

        /// <summary>
        /// Derived on every read from instanceName via SqlServerHelper rather than cached.
        /// </summary>
        public string HostName {
            get { return SqlServerHelper.GetHostName(instanceName); }
        }

        public string HostNameCanonical {
            get { return SqlServerHelper.GetHostName(instanceNameCanonical); }
        }

        public string WindowsUsername {
            get { return windowsUsername; }
        }

        /// <summary>
        /// Decrypts on every read and encrypts on every write, so callers pass and receive plain
        /// text while the field keeps QuickEncrypt's output.
        /// </summary>
        public string WindowsPassword {
            get { return EncryptionHelper.QuickDecrypt(windowsPassword); }
            set { windowsPassword = EncryptionHelper.QuickEncrypt(value, true); }
        }

        public DateTime StartTime {
            get { return startTime; }
            set { startTime = value; }
        }

        public int UtcOffset {
            get { return utcOffset; }
            set { utcOffset = value; }
        }

        public int SqlServerDatabaseId {
            get { return sqlServerDatabaseId; }
            set { sqlServerDatabaseId = value; }
        }

        public Guid PolicyGuid {
            get { return policyGuid; }
        }

        public List<IMediaSetInfo> MediaSets {
            get { return mediaSets; }
        }

        public bool IsInstanceCaseSensitive {
            get { return isInstanceCaseSensitive; }
        }

        /// <summary>
        /// Returns the shared Sync holder itself, not a snapshot, so a Value stored through it is
        /// seen by every thread holding this config; XBResult works the same way.
        /// </summary>
        public Sync<OperationStatusCode> StatusCode {
            get { return statusCode; }
        }

        public Sync<HydrationStatus> XBResult {
            get { return xbStatusCode; }
        }

        public bool SentStartStatus {
            get { return sentStartStatus; }
            set { sentStartStatus = value; }
        }

        public List<string> MailTo {
            get { return mailTo; }
        }

        /// <summary>
        /// Indexed in step with MediaSets; an entry is an empty string when no option applies to
        /// that media set.
        /// </summary>
        public List<string> WithKeywords {
            get { return withKeywords; }
        }

        public bool DatabaseWasDeleted {
            get { return databaseWasDeleted; }
            set { databaseWasDeleted = value; }
        }

        public IoErrorRetrySettings IoErrorRetrySettings {
            get { return ioErrorRetrySettings; }
        }

        public int NumberOfWorkerThreads {
            get { return numberOfWorkerThreads; }
        }

        #region Private methods
        /// <summary>
        /// Builds one WITH option string per media set, in mediaSets order. Each piece is appended
        /// with a leading comma and the result is trimmed of commas and spaces at both ends. For
        /// example, a full backup on SQL Server 2005 or later with checksum and replace builds ",
        /// CHECKSUM, REPLACE" and stores "CHECKSUM, REPLACE"; with no options the entry is an empty
        /// string.
        /// </summary>
        private List<string> GetRestoreCommands(InstantRestoreOperationConfig operationConfig, EngineOperationConfig engineOperationConfig) {
            List<string> restoreCommands = new List<string>();

            for (int i = 0; i < mediaSets.Count; i++) {
                StringBuilder stringBuilder = new StringBuilder();

                // CHECKSUM and CONTINUE_AFTER_ERROR are added only for SQL Server 2005 or later;
                // older versions get SKIP below instead.
                if (engineOperationConfig.SqlServerVersionMajor >= SqlServerVersionMajor.SqlServer2005) {
                    if (operationConfig.SqlChecksum) {
                        stringBuilder.Append(", CHECKSUM");
                    }

                    if (operationConfig.SqlContinueAfterError) {
                        stringBuilder.Append(", CONTINUE_AFTER_ERROR");
                    }
                }

                RestoreOperationConfig restoreConfig = operationConfig;

                if (engineOperationConfig.SqlServerVersionMajor < SqlServerVersionMajor.SqlServer2005) {
                    stringBuilder.Append(", SKIP");
                }

                // REPLACE applies only to full-backup media sets, even when RestoreReplace is set.
                if (mediaSets[i].BackupType == BackupType.Full && restoreConfig.RestoreReplace) {
                    stringBuilder.Append(", REPLACE");
                }

                // For log backups a stop time in RestoreStopAt wins and the mark options are then
                // ignored; DateTime.MinValue means no stop time.
                if (mediaSets[i].BackupType == BackupType.Log) {
                    if (restoreConfig.RestoreStopAt != DateTime.MinValue) {
                        stringBuilder.Append(", STOPAT = ");
                        stringBuilder.Append("'");
                        // Sortable format with the T swapped for a space, giving yyyy-MM-dd
                        // HH:mm:ss inside single quotes.
                        stringBuilder.Append(restoreConfig.RestoreStopAt.ToString("s").Replace("T", " "));
                        stringBuilder.Append("'");
                    } else {
                        // STOPATMARK takes precedence over STOPBEFOREMARK; single quotes in the
                        // mark are doubled so it stays one T-SQL literal, e.g. mark a'b is written
                        // as 'a''b'.
                        if (restoreConfig.RestoreStopAtMark != null) {
                            stringBuilder.Append(", STOPATMARK = ");
                            stringBuilder.Append("'");
                            stringBuilder.Append(restoreConfig.RestoreStopAtMark.Replace("'", "''"));
                            stringBuilder.Append("'");
                        } else if (restoreConfig.RestoreStopBeforeMark != null) {
                            stringBuilder.Append(", STOPBEFOREMARK = ");
                            stringBuilder.Append("'");
                            stringBuilder.Append(restoreConfig.RestoreStopBeforeMark.Replace("'", "''"));
                            stringBuilder.Append("'");
                        }

                        // if RestoreStopMarkAfterDate have been specified and STOPATMARK/STOPBEFOREMARK
                        if (restoreConfig.RestoreStopMarkAfterDate != DateTime.MinValue &&
                            (restoreConfig.RestoreStopAtMark != null || restoreConfig.RestoreStopBeforeMark != null)) {
                            // AFTER extends whichever mark clause was just written and is added
                            // only when a mark exists, so a date without a mark is dropped.
                            stringBuilder.Append(" AFTER ");
                            stringBuilder.Append("'");
                            stringBuilder.Append(restoreConfig.RestoreStopMarkAfterDate.ToString("s").Replace("T", " "));
                            stringBuilder.Append("'");
                        }
                    }
                }

                // KEEP_REPLICATION goes only on the last media set's string; with three media sets
                // only entry 2 gets it.
                if (restoreConfig.KeepReplication && i == (mediaSets.Count - 1)) {
                    stringBuilder.Append(", KEEP_REPLICATION");
                }

                // Trim removes the leading comma and space of the first piece along with any
                // trailing commas or spaces.
                restoreCommands.Add(stringBuilder.ToString().Trim(new char[] { ',', ' ' }));
            }

            return restoreCommands;
        }
        #endregion
    }
}
