/*
 * Polls hardware sensors through LibreHardwareMonitor and writes their temperature, fan and power
 * readings as a tab-separated snapshot file under the common application data folder. Main opens a
 * Computer, and on each pass UpdateVisitor refreshes the hardware and its sub-hardware before Dump
 * walks the tree into a StringBuilder. The text is written to a temporary file and then swapped
 * over the target. With --once the snapshot is also printed and the program exits after one pass;
 * otherwise it repeats about once a second.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using LibreHardwareMonitor.Hardware;

namespace PulseSensors;

internal sealed class UpdateVisitor : IVisitor
{
    public void VisitComputer(IComputer computer) => computer.Traverse(this);

    public void VisitHardware(IHardware hardware)
    {
        // Update refreshes the readings that Dump reads later, and sub-hardware is reached only
        // through the loop below.
        hardware.Update();
        foreach (var sub in hardware.SubHardware)
            sub.Accept(this);
    }

    public void VisitSensor(ISensor sensor) { }

    public void VisitParameter(IParameter parameter) { }
}

internal static class Program
{
    /// <summary>
    /// Tabs and line breaks become spaces so a name cannot add fields or rows to the output, and a
    /// null becomes an empty string.
    /// </summary>
    private static string Clean(string s) =>
        (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();

    // "/hdaudiocontroller/0" -> 0 ; "/lpc/nct6687d" -> 0
    private static int Index(Identifier id)
    {
        var parts = id.ToString().Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        // Falls back to 0 when the identifier has a single segment or its second segment is not an
        // integer.
        return parts.Length > 1 && int.TryParse(parts[1], out int n) ? n : 0;
    }

    // Only sensors that currently have a reading are written.
    private static void Dump(IHardware hw, StringBuilder sb, string? parentType, int parentIndex)
    {
        var type = parentType ?? hw.HardwareType.ToString();
        // Sub-hardware reuses the top-level type and index, so its rows are grouped under that
        // parent.
        var index = parentType != null ? parentIndex : Index(hw.Identifier);

        foreach (var s in hw.Sensors)
        {
            if (s.Value == null || float.IsNaN(s.Value.Value)) continue;
            if (s.SensorType != SensorType.Temperature &&
                s.SensorType != SensorType.Fan &&
                s.SensorType != SensorType.Power) continue;
            // Each row has six tab-separated fields: type, index, hardware name, sensor type,
            // sensor name, value. The invariant culture keeps the decimal point a '.', e.g. 45.5
            // rather than 45,5.
            sb.Append(type).Append('\t').Append(index).Append('\t')
              .Append(Clean(hw.Name)).Append('\t').Append(s.SensorType).Append('\t')
              .Append(Clean(s.Name)).Append('\t')
              .Append(s.Value.Value.ToString("0.###", CultureInfo.InvariantCulture)).Append('\n');
        }
        // The expression parentType ?? type passes the top-level type unchanged through every
        // level of nesting.
        foreach (var sub in hw.SubHardware)
            Dump(sub, sb, parentType ?? type, index);
    }

    private static int Main(string[] args)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pulse");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "sensors.tsv");
        var tmp = path + ".tmp";
        // Only the first argument is checked, and it must be exactly --once.
        bool once = args.Length > 0 && args[0] == "--once";

        var computer = new Computer
        {
            IsCpuEnabled = true,
            IsMotherboardEnabled = true,
            IsGpuEnabled = true,
            IsStorageEnabled = true,
            IsControllerEnabled = true,
            IsMemoryEnabled = false,
            IsNetworkEnabled = false,
            IsPsuEnabled = true,
            IsBatteryEnabled = false
        };
        computer.Open();
        var visitor = new UpdateVisitor();
        try
        {
            while (true)
            {
                computer.Accept(visitor);

                var sb = new StringBuilder();
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // The header row holds a marker, the literal 1 and the UTC Unix time in seconds of
                // this pass.
                sb.Append("#pulse-sensors\t1\t").Append(now).Append('\n');
                foreach (var hw in computer.Hardware) Dump(hw, sb, null, 0);

                // I/O and access errors are swallowed so the loop keeps polling and tries the
                // write again on the next pass.
                try
                {
                    // The snapshot is written as UTF-8 with no byte-order mark and goes to the
                    // temporary file first, so sensors.tsv is only ever replaced whole.
                    // File.Replace needs an existing destination, so the first run uses Move
                    // instead.
                    File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                    if (File.Exists(path)) File.Replace(tmp, path, null);
                    else File.Move(tmp, path);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }

                if (once)
                {
                    Console.Write(sb.ToString());
                    break;
                }
                Thread.Sleep(1000);
            }
        }
        finally
        {
            // Close runs even if a pass throws.
            computer.Close();
        }
        return 0;
    }
}
