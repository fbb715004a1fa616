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
    // Read through WMI: whether the Virtual Machine Platform feature is on
    // (null when that can't be read) and whether a hypervisor runs.
    public static State Check()
    {
        State s = new State();
        try
        {
            foreach (var o in new System.Management.ManagementObjectSearcher("SELECT InstallState FROM Win32_OptionalFeature WHERE Name='VirtualMachinePlatform'").Get())
                s.VmpOn = Convert.ToUInt32(o["InstallState"]) == 1;
        }
        catch { }
        try
        {
            foreach (var o in new System.Management.ManagementObjectSearcher("SELECT HypervisorPresent FROM Win32_ComputerSystem").Get())
                s.HypervisorRunning = o["HypervisorPresent"] is bool b && b;
        }
        catch { }
        return s;
    }
}

// MEMORYSTATUSEX, for GlobalMemoryStatusEx.
[StructLayout(LayoutKind.Sequential)]
struct MemStatus
{
    public uint Length, MemoryLoad;
    public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
}
