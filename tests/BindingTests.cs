/*
 * Tests the HeapDbgHelper bindings against a backend whose fixed data appears in the expected
 * values. Each test collects the native return codes into one array and checks them against zero
 * or a named error constant. It then checks the values written through ref parameters, buffers and
 * temporary files.
 */
using System.Runtime.InteropServices;
using HeapDbgHelper.interop;
using Xunit;
using static HeapDbgHelper.interop.HeapDbgFunctions;

public class BindingTests
{
    [Fact]
    public void ListsTargets()
    {
        nint ids = 0, version = Marshal.AllocHGlobal(16);
        uint count = 0, size = 16;
        // Target 2 has an agent, while target 3 returns HEAPDBGHELPER_AGENT_NOT_FOUND.
        Assert.Equal([0, 0, HEAPDBGHELPER_AGENT_NOT_FOUND],
            [ListTargets(ref ids, ref count), GetAgentVersion(2, version, ref size), GetAgentVersion(3, version, ref size)]);
        // The ids array holds 32-bit entries, so offset 4 is the second id.
        Assert.Equal((2u, 2, "3.0.4"), (count, Marshal.ReadInt32(ids, 4), Marshal.PtrToStringAnsi(version)));
    }

    [Fact]
    public void WalksHeaps()
    {
        var percents = new List<uint>();
        HeapDbg_ProgressUpdate progress = (_, _, percent) => percents.Add(percent);
        string path = Path.GetTempFileName(), walk = "00000000 s 32 5\n00000020 b 128 0\n000000a0 p 4096 5\n";
        nint buffer = Marshal.AllocHGlobal(64);
        // The buffer variant gets a null callback yet must produce the same text as the file walk.
        Assert.Equal([0, 0], [WalkHeap(2, path, progress), HeapWalkBuff(2, buffer, null)]);
        Assert.Equal([walk, walk], [File.ReadAllText(path), Marshal.PtrToStringAnsi(buffer)]);
        // The three walk lines produce progress at 33, 66 and 100 percent.
        Assert.Equal([33u, 66, 100], percents);
    }

    [Fact]
    public void ReadsHeapStatistics()
    {
        var s = new uint[11];
        Assert.Equal([0, 0, 0], [GetHeapStatistics(1, ref s[0], ref s[1], ref s[2]),
            GetSplitHeapStatistics(1, ref s[3], ref s[4], ref s[5], ref s[6], ref s[7], ref s[8]), GetPageHeapStatistics(1, ref s[9], ref s[10])]);
        Assert.Equal([17212u, 8192, 12816, 60, 16, 16, 768, 512, 512, 8192, 12288], s);
    }

    [Fact]
    public void ReadsModuleStatistics()
    {
        uint max = 0, used = 0, count = 4;
        var stats = new ModHeapStats[4];
        string path = Path.GetTempFileName();
        // count goes in as the capacity of stats (4) and comes back as 2, the number of running
        // modules, which matches the two lines in the file.
        Assert.Equal([0, HEAPDBGHELPER_MODULE_NOT_RUNNING, 0, 0], [GetModuleStatistics(1, 9, ref max, ref used),
            GetModuleStatistics(1, 5, ref max, ref used), GetRunningModulesStatisticsBuff(1, ref stats[0], ref count), GetRunningModulesStatistics(1, path)]);
        Assert.Equal((8192u, 4116u, 2u, 280u, "7 1024 280\n9 8192 4116\n"), (max, used, count, stats[0].nCurHeapUsed, File.ReadAllText(path)));
    }

    [Fact]
    public void ReadsBuckets()
    {
        int count = 0, size = 64;
        var info = new byte[64];
        Assert.Equal([0, 0], [GetTotalBuckets(1, ref count), GetBucketInfo(1, 3, info, ref size)]);
        // The returned size is used as the number of bytes to decode.
        Assert.Equal((3, "16:2\n256:1\n4096:1\n"), (count, System.Text.Encoding.ASCII.GetString(info, 0, size)));
    }

    [Fact]
    public void LoadsLibraries()
    {
        Assert.NotEqual(0, Kernel32.LoadLibrary("libc.so.6"));
        Assert.Equal(0, Kernel32.LoadLibrary("missing.so"));
    }
}
