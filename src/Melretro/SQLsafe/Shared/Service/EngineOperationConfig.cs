using System;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Service {
    /// <summary>
    /// What the backup engine knows of a request beside the request itself: the operation's GUID,
    /// the target instance and the engine's tuning.
    /// </summary>
    public sealed class EngineOperationConfig {
        public Guid OperationGuid { get; set; }
        public DateTime StartTime { get; set; }
        public string CompleteServerInstanceNameCanonical { get; set; }
        public bool IsInstanceCaseSensitive { get; set; }
        public OperationConfig OperationConfig { get; set; }
        public int NumberOfWorkerThreads { get; set; }
        public SqlServerVersionMajor SqlServerVersionMajor { get; set; }
    }
}
