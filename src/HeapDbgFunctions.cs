/*
 * Declares the managed bindings to the native HeapDbgHelper.dll and a kernel32 loader. Each native
 * entry point uses the cdecl calling convention and returns an Int32 status code that can be
 * compared with the constants below. Results come back through ref arguments, caller-supplied
 * buffers or a file path. Long walks report progress through a callback delegate.
 */
using System;
using System.Runtime.InteropServices;

namespace HeapDbgHelper.interop
{
    public class HeapDbgFunctions
    {
        // constant definition:
        public const Int32 HEAPDBGHELPER_SUCCESS = 0;
        public const Int32 HEAPDBGHELPER_FAILURE = 1;
        /// <summary>
        /// The specific error codes lie just above this value, for example 211877890 is this value
        /// plus 2 and 211877894 is this value plus 6.
        /// </summary>
        public const Int32 HEAPDBGHELPER_BASECODE = 211877888;
        public const Int32 HEAPDBGHELPER_AGENT_NOT_FOUND = 211877890;
        public const Int32 HEAPDBGHELPER_ERRORHEAP = 211877891;
        public const Int32 HEAPDBGHELPER_INVALIDHANDLE = 211877892;
        public const Int32 HEAPDBGHELPER_MODULE_NOT_RUNNING = 211877893;
        public const Int32 HEAPDBGHELPER_STAT_AGENT_NOT_RUNNING = 211877894;

        //delegate definition:
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void HeapDbg_ProgressUpdate(IntPtr pUser, UInt32 nTargetID, UInt32 nPercentDone);

        /// <summary>
        /// Both arguments go by reference, so the native side writes the pointer and the count back
        /// into the caller's variables.
        /// </summary>
        [DllImport("HeapDbgHelper.dll",CallingConvention=CallingConvention.Cdecl)] public static extern Int32 ListTargets(ref IntPtr targetIds, ref UInt32 count);
        [DllImport("HeapDbgHelper.dll", CallingConvention = CallingConvention.Cdecl)] public static extern Int32 GetAgentVersion(UInt32  CAL_id, IntPtr version, ref UInt32 count);
        /// <summary>
        /// The delegate instance must stay referenced until native code stops calling it, or the
        /// garbage collector may reclaim it. The string is marshalled as an ANSI char pointer by
        /// default.
        /// </summary>
        [DllImport("HeapDbgHelper.dll", CallingConvention = CallingConvention.Cdecl)] public static extern Int32 WalkHeap(UInt32 CAL_id, string cpszFilePath, HeapDbg_ProgressUpdate pfnProgress); // delegate to C++
        [DllImport("HeapDbgHelper.dll", CallingConvention = CallingConvention.Cdecl)] public static extern Int32 HeapWalkBuff(UInt32 CAL_id, IntPtr buf, HeapDbg_ProgressUpdate pfnProgress);
        [DllImport("HeapDbgHelper.dll", CallingConvention = CallingConvention.Cdecl)] public static extern Int32 GetHeapStatistics(UInt32 CAL_id, ref UInt32 pdwTotal, ref UInt32 pdwMax, ref UInt32 pdwFree);
        [DllImport("HeapDbgHelper.dll", CallingConvention = CallingConvention.Cdecl)] public static extern Int32 GetSplitHeapStatistics(UInt32 CAL_id, ref UInt32 pdwTotalSH, ref UInt32 pdwMaxSH, ref UInt32 pdwFreeSH, ref UInt32 pdwTotalBH, ref UInt32 pdwMaxBH, ref UInt32 pdwFreeBH);
        [DllImport("HeapDbgHelper.dll", CallingConvention = CallingConvention.Cdecl)] public static extern Int32 GetPageHeapStatistics(UInt32 CAL_id, ref UInt32 pdwContiguousFree, ref UInt32 pdwTotalFree);
        [DllImport("HeapDbgHelper.dll", CallingConvention = CallingConvention.Cdecl)] public static extern Int32 GetModuleStatistics(UInt32 CAL_id, UInt32 nClassID, ref UInt32 pMaxHeap, ref UInt32 pCurHeapUsed);
        [DllImport("HeapDbgHelper.dll", CallingConvention = CallingConvention.Cdecl)] public static extern Int32 GetRunningModulesStatistics(UInt32 CAL_id, string cpszFilePath);
        [DllImport("HeapDbgHelper.dll", CallingConvention = CallingConvention.Cdecl)] public static extern Int32 GetRunningModulesStatisticsBuff(UInt32 CAL_id, ref ModHeapStats pModHeapStatistics, ref UInt32 pnCount);
        [DllImport("HeapDbgHelper.dll", CallingConvention = CallingConvention.Cdecl)] public static extern Int32 GetTotalBuckets(UInt32 CAL_id, ref Int32 pnCount);
        /// <summary>
        /// The caller supplies the byte array, and the size travels by reference so the native code
        /// can read and update it.
        /// </summary>
        [DllImport("HeapDbgHelper.dll", CallingConvention = CallingConvention.Cdecl)] public static extern Int32 GetBucketInfo(UInt32 CAL_id, Int32 nBuckets, byte[] bucketInfoString, ref Int32 pSize);
    }

    public class Kernel32
    {
        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibrary(string fileName);
    }

    /// <summary>
    /// Sequential layout keeps the three UInt32 fields in declaration order, 12 bytes in all, to
    /// match the native struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ModHeapStats
    {
        public UInt32 nClassId;
        public UInt32 nMaxHeap;
        public UInt32 nCurHeapUsed;
    };
}
