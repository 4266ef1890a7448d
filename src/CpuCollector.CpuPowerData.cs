/*
 * Reads per-socket CPU power figures from three sources: an IPF client, model-specific registers
 * through an MSR reader, and memory-mapped registers through an MMIO reader. At start,
 * OnStart_CpuPowerData logs the IPF power items, obtains both readers and enumerates processor
 * affinities. It also reads the power and energy units and seeds one EnergyStatusData per socket.
 * Each dynamic poll turns cumulative energy counters into rates through RateCalculator. IPF values
 * are preferred, and register values fill only the fields IPF left null. Register reads run on a
 * processor of the socket being read, and GetValue turns any read failure into a logged null, so
 * one bad register does not fail the whole message.
 */
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;
using Torritix.TechHub.Plugins.CommonPlatformServices.Utilities;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Newtonsoft.Json;

namespace Torritix.TechHub.Plugins
{
    public partial class CpuCollector // CpuPowerData
    {
        private const string IpfSocPowerDomain = "Platform.SOC.Power";
        private ICpuMmioTapp? _mmioTappReader;
        private IMsrTapp? _msrTappReader;
        /// <summary>
        /// Set once at start to 1 / 2^PowerUnits; it stays null if that read fails, and then every
        /// raw value multiplied by it below becomes null.
        /// </summary>
        private float? _powerUnit; // power unit - the reciprocal of power in Watts
        /// <summary>
        /// Set the same way from EnergyStatusUnits; a null unit makes all energy readings, and so
        /// all register-based rates, null.
        /// </summary>
        private float? _energyUnit;// energy unit - Joules
        /// <summary>
        /// processor affinities of all processor cores, probably across multiple sockets
        /// </summary>
        private IEnumerable<IProcessorAffinity>? _allProcessorAffinities;
        /// <summary>
        /// Turns a cumulative counter into a per-second rate. Each assignment to Value compares
        /// against the previous value and time, and the first assignment only records a baseline
        /// and leaves Rate null. Worked: 100 at one poll and 150 two seconds later gives Rate 25.
        /// If the new value is smaller than the last or either one is null, Rate becomes null; if
        /// no time has passed, Rate keeps its old value.
        /// </summary>
        public class RateCalculator
        {
            private float? _value;
            private DateTime? _timestamp;
            public float? Value
            {
                private get => this._value;
                set
                {
                    var now = DateTime.Now;
                    // Null on the first assignment because _timestamp is null, so the lifted
                    // comparison below is false and Rate is not touched.
                    var elapsedTimeInSecond = (float?)(now - this._timestamp)?.TotalSeconds;
                    if (elapsedTimeInSecond > 0)
                        this.Rate = (value >= _value) ? (value - this._value) / elapsedTimeInSecond : null;
                    this._value = value;
                    this._timestamp = now;
                }
            }
            public virtual float? Rate { get; private set; } = null;
        }
        /// <summary>
        /// Holds one rate per energy counter of a socket; instances live in _socketEnergyStatusData
        /// for the plugin's lifetime, so rates span successive polls.
        /// </summary>
        public class EnergyStatusData
        {
            public RateCalculator PlatformEnergy = new(); // PKG + PLATFORM, RAPL MSR: MSR_PLATFORM_ENERGY_COUNTER
            public RateCalculator IACorePower = new(); // CPU cores, RAPL MSR: MSR_PP0_ENERGY_STATUS
            public RateCalculator GTCorePower = new(); // graphics unit, RAPL MSR: MSR_PP1_ENERGY_STATUS
            public RateCalculator PackagePower = new(); // whole CPU package, RAPL MSR: MSR_PKG_ENERGY_STATUS
        };
        // keep track of the energy status at each socket
        private Dictionary<ItemId, EnergyStatusData> _socketEnergyStatusData = new();

        // map of the core performance limit reasons
        private readonly List<(CpuDynamicPowerData.Types.CorePerfLimitReason flag, Func<CorePerfLimitReasons, bool> getter)> _cplrEnums = [
            (CpuDynamicPowerData.Types.CorePerfLimitReason.Pochot, x => x.PochotStatus ),
            (CpuDynamicPowerData.Types.CorePerfLimitReason.Thermal, x => x.ThermalStatus ),
            (CpuDynamicPowerData.Types.CorePerfLimitReason.PackageLevelPowerLimitingPl1, x=>x.PackageLevelPowerLimitingPL1Status ),
            (CpuDynamicPowerData.Types.CorePerfLimitReason.PackageLevelPowerLimitingPl2, x=>x.PackageLevelPowerLimitingPL2Status ),
            (CpuDynamicPowerData.Types.CorePerfLimitReason.CorePowerLimiting, x=>x.CorePowerLimitingStatus ),
            (CpuDynamicPowerData.Types.CorePerfLimitReason.VrThermAlert, x=>x.VRThermAlertStatus ),
            (CpuDynamicPowerData.Types.CorePerfLimitReason.MaxTurboLimit, x=>x.MaxTurboLimitStatus ),
            (CpuDynamicPowerData.Types.CorePerfLimitReason.ElectricalDesignPoint, x=>x.ElectricalDesignPointStatus ),
            (CpuDynamicPowerData.Types.CorePerfLimitReason.TurboTransitionAttenuation, x=>x.TurboTransitionAttenuationStatus ),
        ];

        /// <summary>
        /// Reads the dynamic power data of each CPU socket
        /// </summary>
        public IEnumerable<(ItemId itemId, CpuDynamicPowerData msg)> GetCpuDynamicPowerData(ItemId itemId)
        {
            // Builds one tuple per socket: its ItemId "Cpu_{SocketId}", the socket id, a fresh
            // message and the socket's processors. With a specific itemId only the matching socket
            // remains, so the list may be empty. ToList makes both loops below fill the same
            // message objects.
            var sockets = _allProcessorAffinities
                .GroupBy(p => p.SocketId)
                .Select(sk => (new ItemId($"Cpu_{sk.Key}"), sk)) // select matched CPU sockets and format to enumeration of join former CPU ItemId and CpuDynamicData
                .Where(i => itemId.IsAll || itemId == i.Item1)
                .Select(i => (i.Item1, i.Item2.Key, new CpuDynamicPowerData(), i.Item2.ToArray()))
                .ToList();
            // get platform power
            string PlatName(string name) => $"{IpfSocPowerDomain}.{name}";
            // When socket 0 was not selected, FirstOrDefault yields a default tuple whose
            // reference members are null, which the pattern below rejects.
            var sk0 = sockets.FirstOrDefault(socket => socket.Key == 0);
            if (sk0 is var (id, _, cpu, affinities) && id != null && cpu != null && affinities != null)
            {
                var msg = cpu;
                // Only socket 0 receives IPF platform values. Each raw UInt32 is divided by 1000,
                // and a missing client or value stays null through the lifted arithmetic, leaving
                // the field for the register fallbacks.
                msg.PackagePower = this._ipfClient?.GetValue<UInt32>(PlatName("PSys"), true, this._log) / 1000.0f;
                msg.IACorePower = this._ipfClient?.GetValue<UInt32>(PlatName("IA"), true, this._log) / 1000.0f;
                msg.GTCorePower = this._ipfClient?.GetValue<UInt32>(PlatName("IntegratedGfx"), true, this._log) / 1000.0f;
                msg.PackagePowerLimit1 = this._ipfClient?.GetValue<UInt32>(PlatName("PL1.Limit"), true, this._log) / 1000.0f;
                msg.PackagePowerLimit2 = this._ipfClient?.GetValue<UInt32>(PlatName("PL2.Limit"), true, this._log) / 1000.0f;
                string? pl1Enable = this._ipfClient?.GetString(PlatName("PL1.Enable"), true, this._log);
                // The enable flags stay null when IPF gives no string, become true only for
                // exactly "Enabled", and become false for any other string.
                msg.PackagePowerLimit1Enabled = pl1Enable == null ? null : pl1Enable == "Enabled";
                string? pl2Enable = this._ipfClient?.GetString(PlatName("PL2.Enable"), true, this._log);
                msg.PackagePowerLimit2Enabled = pl2Enable == null ? null : pl2Enable == "Enabled";
            }

            // get CPU energy status and more
            foreach (var socket in sockets)
            {
                // Sockets not seeded at start get their EnergyStatusData here; their first Update
                // only sets a baseline, so their rates are null until the next poll.
                if (!_socketEnergyStatusData.TryGetValue(socket.Item1, out var data))
                    this._socketEnergyStatusData.Add(socket.Item1, data = new EnergyStatusData());
                // use any processor of this socket for RDMSR/ WRMSR
                var msg = socket.Item3;
                socket.Item4.First().Run(() =>
                {
                    // 1. CorePerfLimitReasons
                    if (this._msrTappReader != null && GetValue(() => this._msrTappReader.CorePerfLimitReasons) is var cplr_ && cplr_ != null)
                    {
                        var cplr = cplr_.Value;
                        // Every flag in _cplrEnums whose getter is true for the register value is
                        // added, in the order of that list.
                        msg.CorePerfLimitReasons.AddRange(_cplrEnums
                            .Where(i => i.getter(cplr))
                            .Select(i => i.flag));
                        msg.BelowMaximumEfficiencyFrequency = cplr.MaximumEfficiencyFrequencyStatus;
                    }
                    // 2. update the timestamp and watts of each energy status type
                    this.Update(data);
                    msg.PlatformPower = data.PlatformEnergy.Rate;            
                    // 3. IPF data maybe unavailable because IPF is inactive -> use energy status MSR to update the values
                    {
                        // ??= keeps any IPF value already set for socket 0 and uses the
                        // register-based rate only where that is null.
                        msg.IACorePower ??= data.IACorePower.Rate;
                        msg.GTCorePower ??= data.GTCorePower.Rate;
                        msg.PackagePower ??= data.PackagePower.Rate;
                    }
                    // 4. read CONFIG_TDP of 2 levels from MMIO
                    if (this._mmioTappReader != null)
                    {
                        if (GetValue(() => this._mmioTappReader.ConfigurableTDPLevel1) is var cfg1 && cfg1 != null)
                        {
                            // A raw minimum or maximum of 0 is reported as null rather than 0.
                            // Worked: with _powerUnit 0.125, a raw maximum of 120 gives 15, and a
                            // ratio of 24 becomes 2400 in the MHz field.
                            msg.MinimumPackagePowerLevel1 = cfg1.Value.MinimumPackagePower != 0 ? cfg1.Value.MinimumPackagePower*this._powerUnit : null;
                            msg.MaximumPackagePowerLevel1 = cfg1.Value.MaximumPackagePower != 0 ? cfg1.Value.MaximumPackagePower*this._powerUnit : null;
                            msg.ConfigurableTdpLevel1 = cfg1.Value.PackageDtp * this._powerUnit;
                            msg.TdpRatioLevel1InMHz = cfg1.Value.DtpRatio * 100;
                        }
                        if (GetValue(() => this._mmioTappReader.ConfigurableTDPLevel2) is var cfg2 && cfg2 != null)
                        {
                            msg.MinimumPackagePowerLevel2 = cfg2.Value.MinimumPackagePower != 0 ? cfg2.Value.MinimumPackagePower * this._powerUnit : null;
                            msg.MaximumPackagePowerLevel2 = cfg2.Value.MaximumPackagePower != 0 ? cfg2.Value.MaximumPackagePower * this._powerUnit : null;
                            msg.ConfigurableTdpLevel2 = cfg2.Value.PackageDtp * this._powerUnit;
                            msg.TdpRatioLevel2InMHz = cfg2.Value.DtpRatio * 100;
                        }
                        if (GetValue(() => this._mmioTappReader.PackagePowerLimit) is var mmioPowerLimit &&
                            mmioPowerLimit != null)
                        {
                            // Limits from IPF take precedence; the MMIO limits fill only fields
                            // still without a value.
                            if (!msg.PackagePowerLimit1.HasValue)
                                msg.PackagePowerLimit1 = mmioPowerLimit.Value.PackagePowerLimit1* this._powerUnit;
                            if (!msg.PackagePowerLimit2.HasValue)
                                msg.PackagePowerLimit2 = mmioPowerLimit.Value.PackagePowerLimit2* this._powerUnit;
                            msg.PackagePowerLimit1Enabled ??= mmioPowerLimit.Value.PackagePowerLimit1Enabled;
                            msg.PackagePowerLimit2Enabled ??= mmioPowerLimit.Value.PackagePowerLimit2Enabled;
                        }
                    }
                });
            }
            // The messages were filled in place while running on each socket, so pairing Item1
            // with Item3 returns the finished data.
            return sockets.Select(cpu => (cpu.Item1, cpu.Item3)).ToList();
        }

        /// <summary>
        /// Catches any exception from a register getter, logs it and returns null; callers treat
        /// null as a missing reading rather than as a failure of the whole message.
        /// </summary>
        private T? GetValue<T>(Func<T> func) where T : struct
        {
            try
            {
                return func();
            }
            catch (Exception ex)
            {
                this._log.Error(ex, "failed to read register");
                return null;
            }
        }
        /// <summary>
        /// Reads the static power data of each CPU socket based upon MSR settings
        /// </summary>
        public IEnumerable<(ItemId itemId, CpuStaticPowerData msg)> GetCpuStaticPowerData(ItemId itemId)
        {
            // Without an MSR reader the method throws InvalidOperationException instead of
            // returning an empty list, and CollectStaticPowerData lets that reach its caller.
            if (this._msrTappReader != null)
            {
                return this._allProcessorAffinities
                    .GroupBy(p => p.SocketId)
                    .Select(sk => (new ItemId($"Cpu_{sk.Key}"), sk)) // select matched CPU sockets and format to enumeration of join former CPU ItemId and CpuStaticPowerData
                    .Where(socket => itemId.IsAll || itemId == socket.Item1)
                    .Select(socket =>
                    {
                        var msg = new CpuStaticPowerData();
                        // Reads run on the socket's first processor; the ToList below forces them
                        // to happen before the method returns.
                        socket.Item2.First().Run(() =>
                        {
                            if (GetValue(() => this._msrTappReader.PkgPowerLimit) is var cur && cur.HasValue)
                            {
                                // The 1.0f factor makes the product a float; a null _powerUnit
                                // makes both limits null.
                                msg.PackagePowerLimit1 = 1.0f * cur.Value.PackagePowerLimit1 * _powerUnit;
                                msg.PackagePowerLimit2 = 1.0f * cur.Value.PackagePowerLimit2 * _powerUnit;
                                msg.PackagePowerLimit1Enabled = cur.Value.PackagePowerLimit1Enabled;
                                msg.PackagePowerLimit2Enabled = cur.Value.PackagePowerLimit2Enabled;
                            }
                            // Reads the Pl4Value field and scales it by the constant 0.125; a
                            // failed read leaves PackagePowerLimit4 null.
                            msg.PackagePowerLimit4 = GetValue(() => this._msrTappReader.VrCurrentConfig.Pl4Value) is var pkgPowerLimit && pkgPowerLimit.HasValue ?
                                1.0f * pkgPowerLimit * 0.125f : default(float?);
                        });
                        return (socket.Item1, msg);
                    })
                    .ToList();
            }
            throw new InvalidOperationException("capability for MSR read is not available");
        }
        private void OnStart_CpuPowerData_Ipf()
        {
            // Only logs which IPF items exist; the power values are read by name on each poll in
            // GetCpuDynamicPowerData.
            if (this._ipfClient == null) return;
            var domain = IpfSocPowerDomain;
            try
            {
                // IPF provides very decent ways to read CPU power
                var ipfAttributes = this._ipfClient.GetProperties(domain);
                List<string> messages = [$"data items supported at domain '{domain}':"];
                foreach (var (name, type) in ipfAttributes)
                {
                    messages.Add($"  {name}: {type}");
                }
                this._log.Trace(string.Join(System.Environment.NewLine, messages));
            }
            catch (Exception ex)
            {
                this._log.Error($"failed to query IPF information at domain '{domain}':")
                    .Debug(ex);
            }
        }
        private void OnStart_CpuPowerData_Raw(ICommonPlatformServices? cps)
        {
            // 1. try to get a MSR reader
            this._mmioTappReader = cps?.GetTapp<ICpuMmioTapp>();
            // Missing readers are only logged; the dynamic path then skips the register reads, and
            // the static path throws.
            if (this._mmioTappReader == null)
                this._log.Error("failed to obtain MMIO reader");
            this._msrTappReader = cps?.GetTapp<IMsrTapp>();
            if (this._msrTappReader == null)
                this._log.Error("failed to obtain MSR reader");

            // 2. enum all processor cores
            this._allProcessorAffinities = ProcessorAffinity.GetAllProcessorAffinities(this._log);
            // 3. read the properties/ constants with any processor affinity
            string? action = null;
            try
            {
                // action names the current step, so the single catch below can log which one
                // failed; an exception in the first step also skips the seeding step.
                action = "read the units of power/ energy";
                {
                    this._allProcessorAffinities.FirstOrDefault()?.Run(() =>
                    {
                        var powerUnit = this._msrTappReader.RaplPowerUnit;
                        // Worked: PowerUnits 3 gives 1 / 8 = 0.125 per unit, and EnergyStatusUnits
                        // 14 gives 1 / 16384 per count.
                        this._powerUnit = 1.0f / (1 << (int)powerUnit.PowerUnits);// PU - Watts
                        this._energyUnit = 1.0f / (1 << (int)powerUnit.EnergyStatusUnits);// ESU - Joules
                    });
                }
                // 3.2 read the initial energy status at each socket cores
                action = "read the initial energy status";
                // Seeds one EnergyStatusData per socket with a first reading, so the first dynamic
                // poll can already yield rates. Add throws on a repeated key, which is why this
                // happens once, at start.
                this._allProcessorAffinities.GroupBy(p => p.SocketId)
                    .Select(sk => (new ItemId($"Cpu_{sk.Key}"), sk)) // pair each CPU socket with its ItemId
                    .ToList()
                    .ForEach(socket =>
                    {
                        var data = new EnergyStatusData();
                        this._socketEnergyStatusData.Add(socket.Item1, data);
                        socket.Item2.First().Run(() => this.Update(data));
                    });
            }
            catch (Exception ex)
            {
                this._log.Error(ex, $"failed to {action}");
            }
        }
        private void OnStart_CpuPowerData(ICommonPlatformServices? cps)
        {
            // Lists the IPF items first and then sets up the raw readers; neither step depends on
            // the other's outcome.
            this.OnStart_CpuPowerData_Ipf();
            this.OnStart_CpuPowerData_Raw(cps);
        }
        private void Update(EnergyStatusData data)
        {
            // Without an MSR reader the calculators are never updated and all their rates stay
            // null.
            if (this._msrTappReader == null)
                return;
            // A failed read or a null _energyUnit assigns null. That makes this poll's rate null
            // and the next one too, since the next comparison is against null.
            data.PlatformEnergy.Value = GetValue(() => this._msrTappReader.PlatformEnergyCounter) * this._energyUnit;
            data.IACorePower.Value = GetValue(() => this._msrTappReader.Pp0EnergyStatus) * this._energyUnit;
            data.GTCorePower.Value = GetValue(() => this._msrTappReader.Pp1EnergyStatus) * this._energyUnit;
            data.PackagePower.Value = GetValue(() => this._msrTappReader.PkgEnergyStatus) * this._energyUnit;
        }
    }
}
