using System;
using System.Text;
using System.Runtime.InteropServices;

namespace NativeInterop
{
    /// <summary>
    /// P/Invoke entry points into XBlade.dll, all declared Cdecl but the two __stdcall ones,
    /// PauseHydration and ResumeHydration, which are declared StdCall. A native MountInfo is held here
    /// only as an nint, so every Set and Add call must run before FreeMountInfo releases it.
    /// </summary>
    static class BackupNativeMethods
    {
        /// <summary>
        /// The bool return is marshalled with the default four-byte Win32 BOOL rule, unlike
        /// SetIORetryThresholds, which marks its bool argument as one byte with U1.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool InitializeXB(int p0);

        //SQL5CORE_API void UninitializeForExit();
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void UninitializeForExit();

        // SQL5CORE_API MountInfo *AllocateMountInfo(void);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern nint AllocateMountInfo();

        // SQL5CORE_API void FreeMountInfo(MountInfo *MountData);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreeMountInfo([MarshalAs(UnmanagedType.SysInt)]nint mountData);

        // SQL5CORE_API XBRESULT BuildBackupInfoFromSet(MountInfo *MountData,
        //                        int CompressionType = tXBlade::BISET_COMPRED_DEFAULT,
        //                        int NumFilesInSet = 0,
        //                        WCHAR *Serverfqdn = NULL,
        //                        WCHAR *ServerIp =  NULL);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool BuildBackupInfoFromSet([MarshalAs(UnmanagedType.SysInt)]nint mountData, int backupType, int backupSetIndex, [MarshalAs(UnmanagedType.LPWStr)]string encryptionPrivateKey, [MarshalAs(UnmanagedType.LPWStr)]string serverIp);


        // SQL5CORE_API void AddBackupSetFilename(MountInfo *MountData, WCHAR *Path, WCHAR *Filename);
        [DllImport("XBlade.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void AddBackupSetFilename([MarshalAs(UnmanagedType.SysInt)]nint mountData, [MarshalAs(UnmanagedType.LPWStr)]string backupType, [MarshalAs(UnmanagedType.LPWStr)]string filename);

        // SQL5CORE_API void AddWith(MountInfo *MountData, int With, WCHAR* WithString);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void AddWith([MarshalAs(UnmanagedType.SysInt)]nint mountData, int setNumber, [MarshalAs(UnmanagedType.LPWStr)]string withString);

        // SQL5CORE_API void SetStop(MountInfo *MountData, WCHAR* StopATString);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetStop([MarshalAs(UnmanagedType.SysInt)]nint mountData, [MarshalAs(UnmanagedType.LPWStr)]string stopAtString);

        //SQL5CORE_API void SetGuid(MountInfo *MountData, WCHAR *GuidString);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetGuid([MarshalAs(UnmanagedType.SysInt)]nint mountData, [MarshalAs(UnmanagedType.LPWStr)]string guidString);

        //SQL5CORE_API void SetMountKey(MountInfo *MountData, WCHAR *MountKey); 
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetMountKey([MarshalAs(UnmanagedType.SysInt)]nint mountData, [MarshalAs(UnmanagedType.LPWStr)]string mountKey);

        // SQL5CORE_API void SetTargetInstance(MountInfo *MountData, WCHAR *TargetInstanceName);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetTargetInstance([MarshalAs(UnmanagedType.SysInt)]nint mountData, [MarshalAs(UnmanagedType.LPWStr)]string targetInstanceName);

        // SQL5CORE_API void SetTargetDatabase(MountInfo *MountData, WCHAR *TargetDatabaseName);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetTargetDatabase([MarshalAs(UnmanagedType.SysInt)]nint mountData, [MarshalAs(UnmanagedType.LPWStr)]string targetDatabaseName);

        // SQL5CORE_API void SetFileAccessAccount(MountInfo *MountData, WCHAR *Domain, WCHAR *UserName);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetFileAccessAccount([MarshalAs(UnmanagedType.SysInt)]nint mountData, [MarshalAs(UnmanagedType.LPWStr)]string userName, [MarshalAs(UnmanagedType.LPWStr)]string password);

        // SQL5CORE_API void SetIORetryThreshholds(MountInfo *MountData, bool Enable,
        //					int Network, int Busy, int Offline);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetIORetryThresholds([MarshalAs(UnmanagedType.SysInt)]nint mountData, [MarshalAs(UnmanagedType.U1)]bool enable, int retryInterval, int retrySeconds, int totalRetrySeconds);

        // SQL5CORE_API void SetNumberOfWorkerThreads(MountInfo *MountData, int NumThreads);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetNumberOfWorkerThreads([MarshalAs(UnmanagedType.SysInt)]nint mountData, int numThreads);

        // SQL5CORE_API bool WrapMount(MountInfo *MountData, WCHAR *PortName);
        [DllImport(@"XBlade.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool WrapMount([MarshalAs(UnmanagedType.SysInt)]nint mountData, StringBuilder mountKey, int mountKeyCapacity);

        // SQL5CORE_API void SetMaxTransferSize(WCHAR *DataPath, int MaxTransferSize);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetMaxTransferSize([MarshalAs(UnmanagedType.LPWStr)]string dataPath, int maxTransferSize);

        // SQL5CORE_API void SetFilterDrive(MountInfo *MountData, WCHAR *FilterDriveLetter);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetFilterDrive([MarshalAs(UnmanagedType.SysInt)]nint mountData, [MarshalAs(UnmanagedType.LPWStr)]string filterDriveLetter);

        // SQL5CORE_API void SetRestart(MountInfo *MountData);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetRestart([MarshalAs(UnmanagedType.SysInt)]nint mountData);

        // Get all the SQL needed to restore the backup up to this mountpoint
        // SQL5CORE_API void GetSQL(MountInfo *MountData, int SQLNo, WCHAR *Buffer, int BufSizeinWCHARS);
        [DllImport("XBlade.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetSQL([MarshalAs(UnmanagedType.SysInt)]nint mountData, int sqlNo, StringBuilder buffer, int bufSizeInWChars);

        // SQL5CORE_API int GetNumSQL(MountInfo *MountData);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetNumSQL([MarshalAs(UnmanagedType.SysInt)]nint mountData);

        // SQL5CORE_API int GetSQLSize(MountInfo *MountData, int SQLNo);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetSQLSize([MarshalAs(UnmanagedType.SysInt)]nint mountData, int sqlNo);

        // Set the path where the service trace file should be put
        // SQL5CORE_API void SetServiceTracePath(WCHAR *wszPath);
        [DllImport("XBlade.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetServiceTracePath([MarshalAs(UnmanagedType.LPWStr)]string path);

        // All the debug trace setting apis
        // SQL5CORE_API void EnableDriverTrace();
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool EnableDriverTrace();

        // SQL5CORE_API void DisableDriverTrace();
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool DisableDriverTrace();

        // SQL5CORE_API char* CaptureDriverTrace();
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern nint CaptureDriverTrace();

        // SQL5CORE_API void FreeTraceBuffer(char* pbTrace);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreeTraceBuffer(nint trace);

        // SQL5CORE_API void EnableServiceTrace(ULONG TraceLevel = SQLTRCLVL_CONLOG | SQLTRCLVL_ERROR); // SQLTRCLVL enum defined in sqlevent.h

        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool EnableServiceTrace(int traceLevel);

        // SQL5CORE_API char* CaptureServiceTrace(OUT ULONG *StartLine, OUT ULONG *EndLine);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern nint CaptureServiceTrace(out int startLine, out int endLine);

        // SQL5CORE_API void SetMaxActiveHydrations(ULONG MaxActiveHydrations);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetMaxActiveHydrations(int maxActiveHydrations);

        // SQL5CORE_API void SetNumAsyncDriverThreads(ULONG NumAsyncThreads);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetNumAsyncDriverThreads(int numAsyncThreads);

        // SQL5CORE_API void SetDriverNumActiveIOTracking(ULONG No);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetDriverNumActiveIOTracking(int number);

        // SQL5CORE_API void SetDecompressedCacheSize(ULONG Size);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetDecompressedCacheSize(int size);

        // SQL5CORE_API void SetNumLiveIOThreads(ULONG Ulong);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetNumLiveIOThreads(int numLiveIOThreads);

        // SQL5CORE_API void XBGetXBError(WCHAR *pbError, WCHAR *pbResult, ULONG ulResultBufLen);
        [DllImport("XBlade.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void XBGetXBError([MarshalAs(UnmanagedType.LPWStr)]string error, StringBuilder result, int resultBufLen);

        // SQL5CORE_API bool IsDataCopyStage(const WCHAR *wszLabel);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool IsDataCopyStage([MarshalAs(UnmanagedType.LPWStr)]string label);

        // SQL5CORE_API bool IsRecoveryStage(const WCHAR *wszLabel);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool IsRecoveryStage([MarshalAs(UnmanagedType.LPWStr)]string label);

        // SQL5CORE_API BOOL IsHydrationPaused(const WCHAR *DBName);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool IsHydrationPaused([MarshalAs(UnmanagedType.LPWStr)]string dbName);

        // SQL5CORE_API BOOL IsHydrating(const WCHAR *DBName);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool IsHydrating([MarshalAs(UnmanagedType.LPWStr)]string dbName);

        // SQL5CORE_API void GetPercentComplete(const WCHAR *DBName, long long *Total, long long *Read);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetPercentComplete([MarshalAs(UnmanagedType.LPWStr)]string dbName, out Int64 total, out Int64 read);

        //SQL5CORE_API bool AllDataFilesOpened(const WCHAR *DBName);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool AllDataFilesOpened([MarshalAs(UnmanagedType.LPWStr)]string dbName);

        // SQL5CORE_API void SetNumCPUs(ULONG ulNumCPUs);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetNumCPUs(int numCPUs);

        // SQL5CORE_API void Remove(WCHAR *MountKey, bool UseContext);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Remove([MarshalAs(UnmanagedType.LPWStr)]string mountKey, [MarshalAs(UnmanagedType.U1)]bool useContext);

        // SQL5CORE_API void StartDataHydration(const WCHAR *MountKey, const WCHAR *TempFileExtension, LONGLONG ExtentSize);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void StartDataHydration([MarshalAs(UnmanagedType.LPWStr)]string mountKey, [MarshalAs(UnmanagedType.LPWStr)]string tempFileExtension, Int64 extentSize);

        // SQL5CORE_API BOOL DatabaseHydrationDone(const WCHAR *DBName, enum HydrationResult *eResult);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool DatabaseHydrationDone([MarshalAs(UnmanagedType.LPWStr)]string dbName, [MarshalAs(UnmanagedType.U4)]out HydrationStatus result);

        // SQL5CORE_API bool __stdcall PauseHydration(const WCHAR *DBName);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern bool PauseHydration([MarshalAs(UnmanagedType.LPWStr)]string dbName);

        // SQL5CORE_API bool __stdcall ResumeHydration(const WCHAR *wszDBName);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern bool ResumeHydration([MarshalAs(UnmanagedType.LPWStr)]string dbName);
    }
}
