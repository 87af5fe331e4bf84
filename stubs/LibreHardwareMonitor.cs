// Stand-in for the LibreHardwareMonitorLib package (not served here), with the members Program.cs uses:
// it reads Linux hwmon chips from HWMON_ROOT (default /sys/class/hwmon), a folder laid out like sysfs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LibreHardwareMonitor.Hardware;

public enum HardwareType { Motherboard, SuperIO, Cpu, Memory, GpuNvidia, GpuAmd, Storage, Psu }

public enum SensorType { Voltage, Temperature, Fan, Power }

public interface IVisitor
{
    void VisitComputer(IComputer computer);
    void VisitHardware(IHardware hardware);
    void VisitSensor(ISensor sensor);
    void VisitParameter(IParameter parameter);
}

public interface IComputer
{
    void Traverse(IVisitor visitor);
}

public interface IParameter { }

public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
}

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    Identifier Identifier { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
    void Accept(IVisitor visitor);
}

public sealed record Identifier(string Path)
{
    public override string ToString() => Path;
}

internal sealed record Sensor(string Name, SensorType SensorType, string Input, float Scale) : ISensor
{
    public float? Value { get; private set; }

    public void Read()
    {
        try { Value = float.TryParse(File.ReadAllText(Input), CultureInfo.InvariantCulture, out var v) ? v / Scale : null; }
        catch (IOException) { Value = null; }
    }
}

internal sealed record Hardware(string Name, HardwareType HardwareType, Identifier Identifier, ISensor[] Sensors, IHardware[] SubHardware) : IHardware
{
    public void Update()
    {
        foreach (Sensor s in Sensors) s.Read();
    }

    public void Accept(IVisitor visitor) => visitor.VisitHardware(this);
}

public sealed class Computer : IComputer
{
    public bool IsCpuEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    /// <summary>
    /// The library uses the controller, network and battery flags to add such hardware, but this
    /// stub reads none of them, so setting them adds nothing.
    /// </summary>
    public bool IsControllerEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsNetworkEnabled { get; set; }
    public bool IsPsuEnabled { get; set; }
    public bool IsBatteryEnabled { get; set; }
    public List<IHardware> Hardware { get; } = new();

    /// <summary>
    /// The library detects hardware through platform drivers; this stub only scans chip folders
    /// under HWMON_ROOT, maps each folder's name file to a hardware type, and returns without error
    /// when that folder is missing.
    /// </summary>
    public void Open()
    {
        var root = Environment.GetEnvironmentVariable("HWMON_ROOT") ?? "/sys/class/hwmon";
        if (!Directory.Exists(root)) return;
        var superIo = new List<IHardware>();
        foreach (var chip in Directory.GetDirectories(root).Order())
        {
            var driver = File.ReadAllText(Path.Combine(chip, "name")).Trim();
            var (type, enabled) = driver switch
            {
                "coretemp" or "k10temp" => (HardwareType.Cpu, IsCpuEnabled),
                "amdgpu" => (HardwareType.GpuAmd, IsGpuEnabled),
                "nouveau" => (HardwareType.GpuNvidia, IsGpuEnabled),
                "nvme" or "drivetemp" => (HardwareType.Storage, IsStorageEnabled),
                "jc42" or "spd5118" => (HardwareType.Memory, IsMemoryEnabled),
                "corsairpsu" => (HardwareType.Psu, IsPsuEnabled),
                _ => (HardwareType.SuperIO, IsMotherboardEnabled)
            };
            if (!enabled) continue;
            var sensors = new List<ISensor>();
            foreach (var input in Directory.GetFiles(chip, "*_input").Order())
            {
                var stem = Path.GetFileName(input)[..^"_input".Length];
                (SensorType, float)? kind = stem.TrimEnd("0123456789".ToCharArray()) switch
                {
                    "temp" => (SensorType.Temperature, 1000f),
                    "fan" => (SensorType.Fan, 1f),
                    "power" => (SensorType.Power, 1000000f),
                    "in" => (SensorType.Voltage, 1000f),
                    _ => null
                };
                if (kind is not var (sensorType, scale)) continue;
                var label = Path.Combine(chip, stem + "_label");
                sensors.Add(new Sensor(File.Exists(label) ? File.ReadAllText(label) : stem, sensorType, input, scale));
            }
            var id = type == HardwareType.SuperIO ? "/lpc/" + driver
                : $"/{type.ToString().ToLowerInvariant()}/{Hardware.Count(h => h.HardwareType == type)}";
            (type == HardwareType.SuperIO ? superIo : Hardware).Add(new Hardware(driver, type, new Identifier(id), sensors.ToArray(), []));
        }
        if (superIo.Count > 0)
            Hardware.Add(new Hardware("Motherboard", HardwareType.Motherboard, new Identifier("/motherboard"), [], superIo.ToArray()));
    }

    public void Close() => Hardware.Clear();

    public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

    public void Traverse(IVisitor visitor)
    {
        foreach (var hardware in Hardware) hardware.Accept(visitor);
    }
}
