// Stand-in for the Common Platform Services plug-in, which reads Intel IPF, model-specific
// registers (MSR) and memory-mapped registers (MMIO) of the platform. Here these values come from
// a platform JSON file with the sections "ipf", "msr" and "mmio"; a missing section means that
// service or driver is absent.
using Newtonsoft.Json.Linq;
using Torritix.TechHub.Common;
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;

namespace Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces
{
    public interface ICommonPlatformServices
    {
        IIntelIpfClient? GetIntelIpfClient();
        T? GetTapp<T>() where T : class;
    }

    public interface IIntelIpfClient
    {
        /// <summary>the names of the properties under the domain, with their types</summary>
        IEnumerable<(string name, string type)> GetProperties(string domain);
        /// <summary>the raw value of a property; throws when it cannot be read</summary>
        JToken Read(string name);
    }

    public interface IMsrTapp
    {
        CorePerfLimitReasons CorePerfLimitReasons { get; }
        RaplPowerUnit RaplPowerUnit { get; }
        uint PlatformEnergyCounter { get; }
        uint Pp0EnergyStatus { get; }
        uint Pp1EnergyStatus { get; }
        uint PkgEnergyStatus { get; }
        PkgPowerLimit PkgPowerLimit { get; }
        VrCurrentConfig VrCurrentConfig { get; }
    }

    public interface ICpuMmioTapp
    {
        ConfigurableTDPLevel ConfigurableTDPLevel1 { get; }
        ConfigurableTDPLevel ConfigurableTDPLevel2 { get; }
        PkgPowerLimit PackagePowerLimit { get; }
    }

    public struct CorePerfLimitReasons
    {
        public bool PochotStatus, ThermalStatus, PackageLevelPowerLimitingPL1Status, PackageLevelPowerLimitingPL2Status,
            CorePowerLimitingStatus, VRThermAlertStatus, MaxTurboLimitStatus, ElectricalDesignPointStatus,
            TurboTransitionAttenuationStatus, MaximumEfficiencyFrequencyStatus;
    }

    public struct RaplPowerUnit
    {
        public uint PowerUnits, EnergyStatusUnits;
    }

    public struct PkgPowerLimit
    {
        public uint PackagePowerLimit1, PackagePowerLimit2;
        public bool PackagePowerLimit1Enabled, PackagePowerLimit2Enabled;
    }

    public struct VrCurrentConfig
    {
        public uint Pl4Value;
    }

    public struct ConfigurableTDPLevel
    {
        public uint MinimumPackagePower, MaximumPackagePower, PackageDtp, DtpRatio;
    }
}

namespace Torritix.TechHub.Plugins.CommonPlatformServices.Utilities
{
    /// <summary>
    /// Typed reads of IPF properties; with logError true a failed read is logged and gives null,
    /// else it throws.
    /// </summary>
    public static class IpfExtensions
    {
        public static T? GetValue<T>(this IIntelIpfClient ipf, string name, bool logError, ILog log) where T : struct =>
            Guard(() => ipf.Read(name), name, logError, log)?.AsType<T>(logError, log);

        public static string? GetString(this IIntelIpfClient ipf, string name, bool logError, ILog log) =>
            Guard(() => ipf.Read(name).Value<string>(), name, logError, log);

        public static JToken[]? GetArray(this IIntelIpfClient ipf, string name, bool logError, ILog log) =>
            Guard(() => ((JArray)ipf.Read(name)).ToArray(), name, logError, log);

        public static JToken? GetProperty(this JToken element, string name, bool logError, ILog log) =>
            Guard(() => element[name] ?? throw new KeyNotFoundException($"no property '{name}'"), name, logError, log);

        public static T? AsType<T>(this JToken token, bool logError, ILog log) where T : struct =>
            Guard<object>(() => token.ToObject<T>(), token.Path, logError, log) is T value ? value : null;

        private static R? Guard<R>(Func<R?> read, string name, bool logError, ILog log) where R : class
        {
            try
            {
                return read();
            }
            catch (Exception ex) when (logError)
            {
                log.Error(ex, $"failed to read IPF '{name}'");
                return null;
            }
        }
    }
}

namespace Torritix.TechHub.Plugins.CommonPlatformServices
{
    public class CommonPlatformServices(string platformFile) : ICommonPlatformServices, IIntelIpfClient, IMsrTapp, ICpuMmioTapp
    {
        public IIntelIpfClient? GetIntelIpfClient() => this.Section("ipf") != null ? this : null;

        public T? GetTapp<T>() where T : class =>
            this.Section(typeof(T) == typeof(IMsrTapp) ? "msr" : typeof(T) == typeof(ICpuMmioTapp) ? "mmio" : "") != null ? this as T : null;

        public IEnumerable<(string name, string type)> GetProperties(string domain) =>
            this.Section("ipf")?.Properties()
                .Where(p => p.Name.StartsWith(domain + ".", StringComparison.Ordinal))
                .Select(p => (p.Name, p.Value.Type.ToString()))
                .ToList() ?? throw new InvalidOperationException("Intel IPF is not available");

        public JToken Read(string name) => this.Read<JToken>("ipf", name);

        public CorePerfLimitReasons CorePerfLimitReasons => this.Read<CorePerfLimitReasons>("msr", nameof(this.CorePerfLimitReasons));
        public RaplPowerUnit RaplPowerUnit => this.Read<RaplPowerUnit>("msr", nameof(this.RaplPowerUnit));
        public uint PlatformEnergyCounter => this.Read<uint>("msr", nameof(this.PlatformEnergyCounter));
        public uint Pp0EnergyStatus => this.Read<uint>("msr", nameof(this.Pp0EnergyStatus));
        public uint Pp1EnergyStatus => this.Read<uint>("msr", nameof(this.Pp1EnergyStatus));
        public uint PkgEnergyStatus => this.Read<uint>("msr", nameof(this.PkgEnergyStatus));
        public PkgPowerLimit PkgPowerLimit => this.Read<PkgPowerLimit>("msr", nameof(this.PkgPowerLimit));
        public VrCurrentConfig VrCurrentConfig => this.Read<VrCurrentConfig>("msr", nameof(this.VrCurrentConfig));

        public ConfigurableTDPLevel ConfigurableTDPLevel1 => this.Read<ConfigurableTDPLevel>("mmio", nameof(this.ConfigurableTDPLevel1));
        public ConfigurableTDPLevel ConfigurableTDPLevel2 => this.Read<ConfigurableTDPLevel>("mmio", nameof(this.ConfigurableTDPLevel2));
        public PkgPowerLimit PackagePowerLimit => this.Read<PkgPowerLimit>("mmio", nameof(this.PackagePowerLimit));

        /// <summary>
        /// The file is read anew each time, so a counter changed between two reads gives a rate.
        /// </summary>
        private JObject? Section(string section) => JObject.Parse(File.ReadAllText(platformFile))[section] as JObject;

        private T Read<T>(string section, string name)
        {
            var value = this.Section(section)?[name] ?? throw new IOException($"failed to read {section} '{name}'");
            return value.ToObject<T>()!;
        }
    }
}
