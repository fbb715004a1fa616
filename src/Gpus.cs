using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

class Gpu
{
    public string Vendor = string.Empty, Name = string.Empty, Key = string.Empty;
    public int DevId;
    public long TotalMiB, UsedMiB;
    public double TotalGB { get { return TotalMiB / 1024.0; } }
}

static class Gpus
{
    public static List<Gpu> Find() { throw new NotImplementedException(); }
    public static List<string[]> Nvidia() { throw new NotImplementedException(); }
}

static class VirtState
{
    public class State { public bool? VmpOn; public bool HypervisorRunning; }
    public static State Check() { throw new NotImplementedException(); }
}

// MEMORYSTATUSEX, for GlobalMemoryStatusEx.
[StructLayout(LayoutKind.Sequential)]
struct MemStatus
{
    public uint Length, MemoryLoad;
    public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
}
