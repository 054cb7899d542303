/*
 * Declares P/Invoke entry points into XBlade.dll that set up native I/O under a label, attach a
 * volume, and clear filter and mount key names. Every one uses Cdecl and marshals its strings as
 * UTF-16 pointers, which matches the WCHAR parameters in the native signatures noted above them.
 */
using System.Runtime.InteropServices;

namespace NativeIO
{
    /// <summary>
    /// With no access modifier this top-level class is internal, so only code in this assembly can
    /// reach these native calls.
    /// </summary>
    static class IONativeMethods
    {
        //SQL5CORE_API bool InitializeIOOperations(WCHAR *wszLabel);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool InitializeIOOperations([MarshalAs(UnmanagedType.LPWStr)]string label);

        //SQL5CORE_API bool IOAttachVolume(WCHAR *wszVolumeName);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool IOAttachVolume([MarshalAs(UnmanagedType.LPWStr)]string volumeName);

        //SQL5CORE_API void CleanupFilterNames();
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void CleanupFilterNames();

        //SQL5CORE_API void ClearMountKeyNames(WCHAR *wszLabel);
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ClearMountKeyNames([MarshalAs(UnmanagedType.LPWStr)]string label);
    }
}
