/*
 * Reports installed memory in whole GiB from the runtime's GC memory info, and reads available
 * memory from /proc/meminfo on Linux or from GlobalMemoryStatusEx on Windows, giving null on other
 * systems or when the read fails.
 */
using System.Runtime.InteropServices;

namespace GaldaRia.App.Services.PzJvm;

/// <summary>Installed and available system memory.</summary>
public static class PzMemory
{
    /// <summary>Installed memory in whole GiB, rounded to the nearest.</summary>
    public static int InstalledGiB =>
        (int)Math.Round(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (double)(1L << 30));

    /// <summary>Memory the system can still hand out, or null where it cannot be read.</summary>
    public static long? AvailableBytes()
    {
        try
        {
            if (OperatingSystem.IsLinux())
            {
                // "MemAvailable:   12345678 kB"
                var line = File.ReadLines("/proc/meminfo").FirstOrDefault(l => l.StartsWith("MemAvailable:"));
                // MemAvailable is listed in kB, so the second field times 1024 gives bytes;
                // 12345678 kB becomes 12641974272 bytes.
                return line is null ? null : long.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
            }
            if (OperatingSystem.IsWindows())
            {
                // The Windows call expects Length to hold the struct's size before it fills in the
                // other fields.
                var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
                return GlobalMemoryStatusEx(ref status) ? (long)status.AvailablePhysical : null;
            }
        }
        catch (Exception ex) when (ex is IOException or FormatException or UnauthorizedAccessException) { }
        // Other systems, and the caught I/O, format or access failures, end here with null.
        return null;
    }

    /// <summary>
    /// The fields follow the order and width of the struct the Windows call fills, so removing or
    /// reordering one would shift AvailablePhysical.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhysical;
        public ulong AvailablePhysical;
        public ulong TotalPageFile;
        public ulong AvailablePageFile;
        public ulong TotalVirtual;
        public ulong AvailableVirtual;
        public ulong AvailableExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);
}
