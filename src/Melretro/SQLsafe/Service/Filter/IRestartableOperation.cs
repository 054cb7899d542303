using System;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Service.Filter
{
    public enum RestartableOperationType
    {
        InstantRestore
    }

    /// <summary>
    /// This is a restartable operation whose state round-trips through Save and Load, so Load must
    /// accept whatever Save produced.
    /// </summary>
    public interface IRestartableOperation : IDisposable
    {
        Guid OperationGuid { get; }

        void Start();
        void Shutdown(bool isShuttingDown);
        void Cancel();
        Byte[] Save();
        void Load(Byte[] data);
        OperationStatusCode StatusCode { get; set; }
        RestartableOperationType RestartableOperationType { get; }
        DatabaseCookie GetCookie();
        void SendProgressStatus(Int32 progress);
        Boolean IsMatch(Guid guid);
        String OutputText { get;}
        CompletionCookie GetCompletionCookie();
    }
}
