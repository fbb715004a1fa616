using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

class Gpu
{
    public string Vendor = string.Empty, Name = string.Empty, Key = string.Empty;
    public int DevId;
    public long TotalMiB, UsedMiB;
    public double TotalGB { get { return TotalMiB / 1024.0; } }
}

static class Gpus
{
    // The graphics cards, from WMI; NVIDIA cards take their exact memory from
    // nvidia-smi (WMI's AdapterRAM stops at 4 GB). Where WMI can't be read, the
    // cards nvidia-smi reports are the list.
    public static List<Gpu> Find()
    {
        List<string[]> nv = Nvidia();
        List<Gpu> list = new List<Gpu>();
        try
        {
            using (var q = new ManagementObjectSearcher("SELECT Name, PNPDeviceID, AdapterRAM, AdapterCompatibility FROM Win32_VideoController"))
                foreach (ManagementBaseObject o in q.Get())
                {
                    Match m = Regex.Match(Convert.ToString(o["PNPDeviceID"]).ToUpperInvariant(), @"^PCI\\VEN_([0-9A-F]{4})&DEV_([0-9A-F]{4})");
                    if (!m.Success) continue;   // not a card: remote or basic display adapters
                    string ven = m.Groups[1].Value;
                    list.Add(new Gpu
                    {
                        Name = Convert.ToString(o["Name"]).Trim(),
                        Vendor = ven == "10DE" ? "NVIDIA" : ven == "1002" ? LN.S("OsGZ") : ven == "8086" ? "Intel" : Convert.ToString(o["AdapterCompatibility"]),
                        DevId = Convert.ToInt32(m.Groups[2].Value, 16),
                        TotalMiB = Convert.ToInt64(o["AdapterRAM"]) / 1048576
                    });
                }
            int n = 0;
            foreach (Gpu g in list.Where(x => x.Vendor == "NVIDIA"))
                if (n < nv.Count) Smi(g, nv[n++]);
        }
        catch (Exception)
        {
            list = nv.Select(r => Smi(new Gpu { Vendor = "NVIDIA", Name = r[0] }, r)).ToList();
        }
        // The name, and its count among cards of the same name, mark a card across runs.
        for (int i = 0; i < list.Count; i++)
        {
            int same = list.Take(i).Count(x => x.Name == list[i].Name);
            list[i].Key = same == 0 ? list[i].Name : list[i].Name + "#" + (same + 1);
        }
        return list;
    }

    static Gpu Smi(Gpu g, string[] r)
    {
        g.TotalMiB = long.Parse(r[1]);
        g.UsedMiB = long.Parse(r[2]);
        return g;
    }

    // A row per NVIDIA card: name, memory total, memory used (MiB).
    public static List<string[]> Nvidia()
    {
        string o = Os.Run("nvidia-smi", "--query-gpu=name,memory.total,memory.used --format=csv,noheader,nounits", null, 15000);
        long v;
        return o.Split('\n').Select(l => l.Split(',').Select(x => x.Trim()).ToArray())
            .Where(r => r.Length == 3 && long.TryParse(r[1], out v) && long.TryParse(r[2], out v)).ToList();
    }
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
            foreach (var o in new ManagementObjectSearcher("SELECT InstallState FROM Win32_OptionalFeature WHERE Name='VirtualMachinePlatform'").Get())
                s.VmpOn = Convert.ToUInt32(o["InstallState"]) == 1;
        }
        catch { }
        try
        {
            foreach (var o in new ManagementObjectSearcher("SELECT HypervisorPresent FROM Win32_ComputerSystem").Get())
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
