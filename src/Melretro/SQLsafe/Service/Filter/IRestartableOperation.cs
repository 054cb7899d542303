/*
 * Defines an operation that can be started, cancelled or shut down, serialized to bytes with Save
 * and rebuilt with Load, and that reports status, progress and cookies.
 */
using System;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Service.Filter
{
    public enum RestartableOperationType
    {
        /// <summary>
        /// This is the only value, so every implementer reports InstantRestore.
        /// </summary>
        InstantRestore
    }

    public interface IRestartableOperation : IDisposable
    {
        Guid OperationGuid { get; }

        void Start();
        void Shutdown(bool disableStatusSender);
        void Cancel();
        byte[] Save();
        void Load(byte[] data);
        OperationStatusCode StatusCode { get; set; }
        RestartableOperationType RestartableOperationType { get; }
        DatabaseCookie GetCookie();
        void SendProgressStatus(int updateInterval);
        bool IsMatch(Guid guid);
        string OutputText { get; }
        CompletionCookie GetCompletionCookie();
    }
}
