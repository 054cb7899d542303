/*
 * Settings for a restore request, layered by inheritance. The instant restore request adds its
 * target, its Windows account and its media sets to the restore options (replace, stop point,
 * marks, replication), which in turn sit on top of the I/O retry settings.
 */
using System;
using System.Collections.Generic;

namespace Melretro.SQLsafe.Shared.Service.Backup {
    [Serializable]
    public sealed class IoErrorRetrySettings {
        public bool IsDisabled { get; set; }
        public int RetryInterval { get; set; }
        public int RetrySeconds { get; set; }
        public int TotalRetrySeconds { get; set; }
    }

    public class OperationConfig {
        public IoErrorRetrySettings IoRetrySettings { get; set; } = new IoErrorRetrySettings();
    }

    public class RestoreOperationConfig : OperationConfig {
        public bool RestoreReplace { get; set; }
        /// <summary>
        /// MinValue means there is no stop time. In the tests, a stop at mark is used only once
        /// this is back at MinValue.
        /// </summary>
        public DateTime RestoreStopAt { get; set; } = DateTime.MinValue;
        public string RestoreStopAtMark { get; set; }
        public string RestoreStopBeforeMark { get; set; }
        /// <summary>
        /// Used as the AFTER date of a stop at mark or a stop before mark.
        /// </summary>
        public DateTime RestoreStopMarkAfterDate { get; set; } = DateTime.MinValue;
        public bool KeepReplication { get; set; }
    }

    /// <summary>
    /// A request to restore a database instantly from its media sets.
    /// </summary>
    public sealed class InstantRestoreOperationConfig : RestoreOperationConfig {
        public string DatabaseName { get; set; }
        public string CompleteServerInstanceName { get; set; }
        public string WindowsUsername { get; set; }
        /// <summary>
        /// The tests require that a saved operation holds this only in encrypted form.
        /// </summary>
        public string WindowsPassword { get; set; }
        public Guid PolicyGuid { get; set; }
        public List<string> MailTo { get; } = new List<string>();
        public bool SqlChecksum { get; set; }
        public bool SqlContinueAfterError { get; set; }
        /// <summary>
        /// The order counts: the restore keywords for each media set depend on whether it is first,
        /// last or in between.
        /// </summary>
        public List<IMediaSetInfo> MediaSets { get; } = new List<IMediaSetInfo>();

        /// <summary>
        /// The media sets in restore order, which is the order they were given in.
        /// </summary>
        public List<IMediaSetInfo> GetAllMediaSets() {
            // A copy, so the caller can change the list without changing MediaSets.
            return new List<IMediaSetInfo>(MediaSets);
        }
    }
}
