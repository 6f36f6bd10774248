/*
 * Lists the debug targets, then, for each 32-bit target id read from the returned native array,
 * fetches its agent version into one shared buffer and prints its heap statistics.
 */
#:project ../src/HeapDbgHelper.csproj
using System.Runtime.InteropServices;
using static HeapDbgHelper.interop.HeapDbgFunctions;

nint ids = 0, version = Marshal.AllocHGlobal(64);
uint count = 0;
ListTargets(ref ids, ref count);
for (int i = 0; i < count; i++)
{
    // size is set back to 64 on every pass because GetAgentVersion takes it by reference.
    uint id = (uint)Marshal.ReadInt32(ids, i * 4), size = 64, total = 0, max = 0, free = 0;
    GetAgentVersion(id, version, ref size);
    GetHeapStatistics(id, ref total, ref max, ref free);
    Console.WriteLine($"{id}: agent {Marshal.PtrToStringAnsi(version)}, heap {total}, free {free}, max free {max}");
}
