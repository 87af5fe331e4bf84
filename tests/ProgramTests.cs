/*
 * Runs the built PulseSensors.dll as a child process against a fake hwmon tree in a temp folder,
 * passed in through HWMON_ROOT, and checks its output and the shared sensors.tsv. Each test builds
 * chips with Chip, then starts the program with Start. The one-shot test reads stdout to the end,
 * while the monitor test polls the file with WaitForRow as the process keeps running.
 */
using System.Diagnostics;
using Xunit;

namespace PulseSensors.Tests;

// Both tests share sensors.tsv, so they stay in one class and never run at once.
public class ProgramTests
{
    private static readonly string TsvPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pulse", "sensors.tsv");

    private readonly string root = Directory.CreateTempSubdirectory().FullName;

    // A hwmon chip as in sysfs, from "file=text" pairs.
    private void Chip(string folder, string driver, params string[] files)
    {
        var chip = Directory.CreateDirectory(Path.Combine(root, folder)).FullName;
        foreach (var file in files.Append("name=" + driver))
            File.WriteAllText(Path.Combine(chip, file.Split('=')[0]), file.Split('=')[1] + "\n");
    }

    private Process Start(string args)
    {
        var info = new ProcessStartInfo("dotnet", "PulseSensors.dll " + args) { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
        info.Environment["HWMON_ROOT"] = root;
        return Process.Start(info)!;
    }

    [Fact]
    public void OncePrintsAndWritesOneSnapshot()
    {
        Chip("hwmon0", "coretemp", "temp1_input=45500", "temp1_label=Package id 0", "temp2_input=NaN");
        Chip("hwmon1", "nct6687", "fan1_input=1200", "fan1_label=CPU\tFan", "in0_input=1100", "temp1_input=none");
        Chip("hwmon2", "amdgpu", "power1_input=12345678");
        Chip("hwmon3", "amdgpu", "temp1_input=61000");
        Chip("hwmon4", "jc42", "temp1_input=30000");

        using var process = Start("--once");
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        Assert.Equal(0, process.ExitCode);
        var rows = output.Split('\n');
        Assert.Matches(@"^#pulse-sensors\t1\t\d+$", rows[0]);
        // 45500 millidegrees gives 45.5 and 12345678 microwatts gives 12.346, and the tab in the
        // fan label comes out as a space. The NaN and none inputs, the in0 voltage and the jc42
        // chip give no row, and the last empty string comes from the final newline.
        Assert.Equal(new[]
        {
            "Cpu\t0\tcoretemp\tTemperature\tPackage id 0\t45.5",
            "GpuAmd\t0\tamdgpu\tPower\tpower1\t12.346",
            "GpuAmd\t1\tamdgpu\tTemperature\ttemp1\t61",
            "Motherboard\t0\tnct6687\tFan\tCPU Fan\t1200",
            ""
        }, rows[1..]);
        Assert.Equal(output, File.ReadAllText(TsvPath));
    }

    [Fact]
    public void MonitorRewritesTheFileWithFreshReadings()
    {
        Chip("hwmon0", "k10temp", "temp1_input=41000");
        // Deleting the file first stops a row left by the other test or an earlier run from
        // satisfying WaitForRow.
        File.Delete(TsvPath);

        using var process = Start("");
        try
        {
            WaitForRow("\ttemp1\t41\n");
            // Changing the input while the program runs shows that it rereads sensors and rewrites
            // the file.
            File.WriteAllText(Path.Combine(root, "hwmon0", "temp1_input"), "42250\n");
            WaitForRow("\ttemp1\t42.25\n");
        }
        finally
        {
            process.Kill();
        }
    }

    private static void WaitForRow(string row)
    {
        // Polls every 100 ms, and the assert fails the test once 30 seconds have passed without
        // the row.
        for (var end = DateTime.UtcNow.AddSeconds(30); !File.Exists(TsvPath) || !File.ReadAllText(TsvPath).Contains(row); Thread.Sleep(100))
            Assert.True(DateTime.UtcNow < end, "sensors.tsv never showed " + row);
    }
}
