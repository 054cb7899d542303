/*
 * Enums passed between request and status: operation status, media set backup type, server major
 * version.
 */
namespace Melretro.SQLsafe.Shared.Service.Backup {
    public enum OperationStatusCode {
        InProgress,
        Success,
        Failure,
        OperationCanceledByUser
    }

    public enum BackupType {
        Full,
        Differential,
        Log
    }

    public enum SqlServerVersionMajor {
        SqlServer2000 = 8,
        SqlServer2005 = 9
    }
}
