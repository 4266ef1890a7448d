/*
 * Runs the CpuCollector against the live /proc and /sys of the Linux host and against a temporary
 * platform JSON file that supplies IPF, MSR and MMIO. Start writes the file, registers the
 * platform services with a new agent and starts the plug-in. The platform services reparse the
 * file on every read, so Write can rewrite it afterwards, and a counter changed between start and
 * collection then shows as a rate. Every collection goes through the reflective Collect of the
 * base class, named by the datatype's type name.
 */
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Plugins;
using Torritix.TechHub.Plugins.CommonPlatformServices;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Reason = Torritix.TechHub.Datatypes.CpuDynamicPowerData.Types.CorePerfLimitReason;

public class CpuCollectorTests : IDisposable
{
    // power unit 1/4 W, energy unit 1/16384 J
    private const string Platform = """
        {
          "ipf": {
            "Platform.SOC.Power.PSys": 15000, "Platform.SOC.Power.IA": 8000, "Platform.SOC.Power.IntegratedGfx": 2000,
            "Platform.SOC.Power.PL1.Limit": 28000, "Platform.SOC.Power.PL1.Enable": "Enabled",
            "Platform.CPU.Performance.Core": [ { "Frequency": 2400 }, { "Frequency": 2300 }, { "Frequency": 2200 } ]
          },
          "msr": {
            "RaplPowerUnit": { "PowerUnits": 2, "EnergyStatusUnits": 14 },
            "PlatformEnergyCounter": 0, "Pp0EnergyStatus": 0, "Pp1EnergyStatus": 0, "PkgEnergyStatus": 0,
            "PkgPowerLimit": { "PackagePowerLimit1": 112, "PackagePowerLimit2": 256, "PackagePowerLimit1Enabled": true },
            "VrCurrentConfig": { "Pl4Value": 960 },
            "CorePerfLimitReasons": {}
          },
          "mmio": {
            "ConfigurableTDPLevel1": { "MinimumPackagePower": 40, "MaximumPackagePower": 120, "PackageDtp": 60, "DtpRatio": 18 },
            "PackagePowerLimit": { "PackagePowerLimit1": 100, "PackagePowerLimit2": 240, "PackagePowerLimit2Enabled": true }
          }
        }
        """;

    /// <summary>
    /// xUnit builds a new instance for each test and then calls Dispose, so each test gets its own
    /// file, which is deleted afterwards.
    /// </summary>
    private readonly string _platformFile = Path.GetTempFileName();

    public void Dispose() => File.Delete(this._platformFile);

    /// <summary>
    /// Each call starts again from the constant, so a change made by an earlier Write does not
    /// carry over; only the change passed in this time applies.
    /// </summary>
    private JObject Write(Action<JObject>? change = null)
    {
        var platform = JObject.Parse(Platform);
        change?.Invoke(platform);
        File.WriteAllText(this._platformFile, platform.ToString());
        return platform;
    }

    /// <summary>
    /// The file is written before the services and the plug-in exist, so the plug-in already sees
    /// its content when it starts.
    /// </summary>
    private CpuCollector Start(Action<JObject>? change = null)
    {
        this.Write(change);
        var agent = new Agent();
        agent.Plugins.Register(new CommonPlatformServices(this._platformFile));
        var plugin = new CpuCollector(agent);
        plugin.OnStart();
        return plugin;
    }

    /// <summary>
    /// The cast only works because Collect hands back the collection method's own list.
    /// typeof(T).Name, such as "CpuStaticPowerData", selects that method.
    /// </summary>
    private static List<CollectionDatatypeItem<T>> Collect<T>(CpuCollector plugin, ItemId itemId) =>
        (List<CollectionDatatypeItem<T>>)plugin.Collect(typeof(T).Name, itemId, CancellationToken.None);

    /// <summary>
    /// Single fails the test unless exactly one item answers "Cpu_0".
    /// </summary>
    private static T Cpu0<T>(CpuCollector plugin) => Collect<T>(plugin, new ItemId("Cpu_0")).Single().Item;

    /// <summary>
    /// Reads /proc/stat apart from the code under test. The length and digit checks skip the summed
    /// "cpu " line; for example, "cpu12 5 0 …" gives 12.
    /// </summary>
    private static int[] Cpus() => File.ReadLines("/proc/stat").Where(l => l.Length > 3 && l.StartsWith("cpu") && char.IsDigit(l[3]))
        .Select(l => int.Parse(l[3..l.IndexOf(' ')])).ToArray();

    [Fact]
    public void CpuDynamicData_gives_the_load_of_each_processor_of_cpu0_and_the_total()
    {
        var items = Collect<CpuDynamicData>(this.Start(), ItemId.All).ToDictionary(i => i.ItemId.Value, i => i.Item);

        // Only one package is expected, plus the total item.
        Assert.Equal(["Cpu_0", "Cpu_total"], items.Keys.Order());
        Assert.Equal(Cpus().Select(n => $"Processor{n}"), items["Cpu_0"].Processors.Select(p => p.Name));
        // Busy and idle come from the same deltas and add up to 100, and the range allows one unit
        // of rounding either way.
        Assert.All(items.Values.SelectMany(cpu => cpu.Processors), p => Assert.InRange(p.PercentProcessorTime + p.PercentIdleTime, 99ul, 101ul));
    }

    [Fact]
    public void CpuDynamicData_attaches_ipf_core_frequencies_to_cpu0_processors_by_index()
    {
        var items = Collect<CpuDynamicData>(this.Start(), ItemId.All).ToDictionary(i => i.ItemId.Value, i => i.Item);

        uint?[] expected = [2400, 2300, 2200];
        // The IPF array holds three frequencies, matched by index. On an 8-processor host the
        // expected list is 2400, 2300, 2200 and then five nulls.
        Assert.Equal(items["Cpu_0"].Processors.Select((_, index) => index < 3 ? expected[index] : null), items["Cpu_0"].Processors.Select(p => p.CurrentClockSpeedMHz));
        Assert.Null(items["Cpu_total"].Processors.Single().CurrentClockSpeedMHz);
    }

    [Fact]
    public void CpuStaticInfo_counts_the_logical_processors_of_each_package()
    {
        var items = Collect<CpuStaticInfo>(this.Start(), ItemId.All);

        Assert.Equal("Cpu_0", items[0].ItemId.Value);
        // The logical processors of all packages together must equal the number of cpuN lines.
        Assert.Equal(Cpus().Length, items.Sum(i => (int)i.Item.NumberOfLogicalProcessors));
    }

    [Fact]
    public void CpuStaticPowerData_scales_limits_by_the_rapl_power_unit_and_pl4_by_an_eighth()
    {
        var data = Cpu0<CpuStaticPowerData>(this.Start());

        // PowerUnits 2 means 1/2² = 1/4 W, so 112 × 1/4 = 28 and 256 × 1/4 = 64.
        // PackagePowerLimit2Enabled is missing from the msr section, so it reads false, and
        // Pl4Value 960 / 8 = 120.
        Assert.Equal(28f, data.PackagePowerLimit1);
        Assert.Equal(64f, data.PackagePowerLimit2);
        Assert.True(data.PackagePowerLimit1Enabled);
        Assert.False(data.PackagePowerLimit2Enabled);
        Assert.Equal(120f, data.PackagePowerLimit4);
    }

    [Fact]
    public void CpuStaticPowerData_without_msr_throws()
    {
        var plugin = this.Start(p => p.Remove("msr"));

        // Without the msr section GetTapp gives null for the MSR reader, and the collection is
        // expected to throw rather than return empty data.
        Assert.Throws<InvalidOperationException>(() => Collect<CpuStaticPowerData>(plugin, ItemId.All));
    }

    [Fact]
    public void CpuDynamicPowerData_takes_ipf_power_before_msr_rates_and_mmio_only_where_ipf_is_silent()
    {
        var plugin = this.Start();
        // The energy counter rises from 0 to 100 J after start, but IPF power is present, so that
        // rate must not be used.
        this.Write(p => p["msr"]!["PkgEnergyStatus"] = 16384 * 100);

        var data = Cpu0<CpuDynamicPowerData>(plugin);

        // The IPF values 15000, 8000 and 2000 come back divided by 1000.
        Assert.Equal([15f, 8f, 2f], [data.PackagePower!.Value, data.IACorePower!.Value, data.GTCorePower!.Value]);
        Assert.Equal(28f, data.PackagePowerLimit1); // IPF, not MMIO
        // IPF has no PL2, so the MMIO value is used: 240 × 1/4 = 60.
        Assert.Equal(60f, data.PackagePowerLimit2); // MMIO 240 x 1/4 W
        Assert.True(data.PackagePowerLimit1Enabled);
        Assert.True(data.PackagePowerLimit2Enabled);
        // The MMIO level-1 values 40, 120 and 60, each × 1/4, give 10, 30 and 15; DtpRatio 18
        // gives 1800 MHz.
        Assert.Equal([10f, 30f, 15f], [data.MinimumPackagePowerLevel1!.Value, data.MaximumPackagePowerLevel1!.Value, data.ConfigurableTdpLevel1!.Value]);
        Assert.Equal(1800u, data.TdpRatioLevel1InMHz);
        // The mmio section has no ConfigurableTDPLevel2, so its field stays null.
        Assert.Null(data.ConfigurableTdpLevel2);
    }

    [Fact]
    public void CpuDynamicPowerData_without_ipf_gives_msr_energy_rates_and_mmio_limits()
    {
        var watch = Stopwatch.StartNew();
        var plugin = this.Start(p => p.Remove("ipf"));
        // The first energy reading happens during Start, before this point; the sleep keeps the
        // interval away from zero.
        var started = watch.Elapsed.TotalSeconds;
        Thread.Sleep(500);
        this.Write(p =>
        {
            p.Remove("ipf");
            // joules in units of 1/16384 J
            (p["msr"]!["PkgEnergyStatus"], p["msr"]!["Pp0EnergyStatus"], p["msr"]!["Pp1EnergyStatus"], p["msr"]!["PlatformEnergyCounter"]) =
                (16384 * 40, 16384 * 20, 16384 * 4, 16384 * 80);
        });
        var before = watch.Elapsed.TotalSeconds;

        var data = Cpu0<CpuDynamicPowerData>(plugin);

        // The two readings lie at least before − started seconds apart and at most the whole
        // elapsed time apart, so 40 J over those two spans bounds the watts.
        Assert.InRange(data.PackagePower!.Value, 40 / watch.Elapsed.TotalSeconds, 40 / (before - started));
        Assert.Equal(0.5, data.IACorePower!.Value / data.PackagePower.Value, 1);
        Assert.Equal(0.1, data.GTCorePower!.Value / data.PackagePower.Value, 1);
        Assert.Equal(2.0, data.PlatformPower!.Value / data.PackagePower.Value, 1);
        // Without IPF, PL1 comes from MMIO, whose PackagePowerLimit1Enabled is absent and so reads
        // false.
        Assert.Equal(25f, data.PackagePowerLimit1); // MMIO 100 x 1/4 W
        Assert.False(data.PackagePowerLimit1Enabled);
    }

    [Fact]
    public void CpuDynamicPowerData_maps_each_perf_limit_reason_flag()
    {
        var plugin = this.Start();
        (string status, Reason[] reasons, bool belowEfficiency)[] cases = [
            ("PochotStatus", [Reason.Pochot], false),
            ("ThermalStatus", [Reason.Thermal], false),
            ("PackageLevelPowerLimitingPL1Status", [Reason.PackageLevelPowerLimitingPl1], false),
            ("PackageLevelPowerLimitingPL2Status", [Reason.PackageLevelPowerLimitingPl2], false),
            ("CorePowerLimitingStatus", [Reason.CorePowerLimiting], false),
            ("VRThermAlertStatus", [Reason.VrThermAlert], false),
            ("MaxTurboLimitStatus", [Reason.MaxTurboLimit], false),
            ("ElectricalDesignPointStatus", [Reason.ElectricalDesignPoint], false),
            ("TurboTransitionAttenuationStatus", [Reason.TurboTransitionAttenuation], false),
            ("MaximumEfficiencyFrequencyStatus", [], true),
        ];
        foreach (var (status, reasons, belowEfficiency) in cases)
        {
            // Write starts from the constant, where CorePerfLimitReasons is empty, so only this
            // case's flag is true and flags do not pile up between cases.
            this.Write(p => p["msr"]!["CorePerfLimitReasons"]![status] = true);

            var data = Cpu0<CpuDynamicPowerData>(plugin);

            Assert.Equal(reasons, data.CorePerfLimitReasons);
            // MaximumEfficiencyFrequencyStatus sets only BelowMaximumEfficiencyFrequency and adds
            // no reason to the list.
            Assert.Equal(belowEfficiency, data.BelowMaximumEfficiencyFrequency);
        }
    }

    [Fact]
    public void OSSystemPerf_gives_process_counts_uptime_and_file_write_rate()
    {
        var watch = Stopwatch.StartNew();
        var plugin = this.Start();
        // This writes 4 << 20 = 4,194,304 bytes between start and collection, so wchar rises by at
        // least that much.
        File.WriteAllBytes(this._platformFile + ".bin", new byte[4 << 20]);
        File.Delete(this._platformFile + ".bin");

        var data = Collect<OSSystemPerf>(plugin, ItemId.All).Single();

        Assert.Equal(CpuCollector.OsPerfItemId, data.ItemId);
        // Each process has at least one thread, so Threads cannot be below Processes.
        Assert.True(data.Item.Processes > 0 && data.Item.Threads >= data.Item.Processes && data.Item.SystemUpTimeInSeconds > 0);
        // The bytes are spread over no more than the whole elapsed time, which gives the lowest
        // rate that is possible.
        Assert.True(data.Item.FileWriteBytesPerSec >= (4 << 20) / watch.Elapsed.TotalSeconds);
    }

    [Fact]
    public void A_specific_item_that_matches_nothing_throws_for_each_datatype_while_get_all_does_not()
    {
        var plugin = this.Start();
        foreach (var datatype in new[] { "CpuDynamicData", "CpuStaticInfo", "CpuStaticPowerData", "CpuDynamicPowerData", "OSSystemPerf" })
        {
            // Collect invokes with DoNotWrapExceptions, so the method's own
            // ArgumentOutOfRangeException arrives here rather than wrapped in a
            // TargetInvocationException.
            var error = Assert.Throws<ArgumentOutOfRangeException>(() => plugin.Collect(datatype, new ItemId("Cpu_9"), CancellationToken.None));
            Assert.Equal("itemId", error.ParamName);
            Assert.NotEmpty(plugin.Collect(datatype, ItemId.All, CancellationToken.None));
        }
    }

    [Fact]
    public void RateCalculator_gives_a_per_second_rate_only_after_a_rise()
    {
        var rate = new CpuCollector.RateCalculator { Value = 10 };
        // A single value has nothing to compare with, so there is no rate yet.
        Assert.Null(rate.Rate);

        var watch = Stopwatch.StartNew();
        Thread.Sleep(50);
        rate.Value = 20;
        // A rise of 10 over at least 50 ms is at most 200 per second; the lower bound allows 10 ms
        // of slack.
        Assert.InRange(rate.Rate!.Value, 10 / (watch.Elapsed.TotalSeconds + 0.01), 10 / 0.05);

        Thread.Sleep(50);
        rate.Value = 5;
        // A fall from 20 to 5 gives no rate at all rather than a negative one.
        Assert.Null(rate.Rate);
    }
}
