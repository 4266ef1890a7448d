// Stand-in for the agent SDK that a collector plug-in builds on: logging, plug-in attributes,
// item identifiers, the collected items and the base class through which the agent calls the
// plug-in's collection methods.
using System.Dynamic;
using System.Reflection;
using Google.Protobuf;
using Newtonsoft.Json;

namespace Torritix.TechHub.Common
{
    public interface ILog
    {
        ILog Error(object message);
        ILog Error(Exception ex, string message);
        ILog Debug(object message);
        ILog Trace(object message);
    }

    /// <summary>
    /// Writes one line per call to standard error, with the level and the plug-in's log id.
    /// </summary>
    public class Log(string logId) : ILog
    {
        public ILog Error(object message) => this.Write("ERROR", message);
        public ILog Error(Exception ex, string message) => this.Write("ERROR", $"{message}: {ex.Message}");
        public ILog Debug(object message) => this.Write("DEBUG", message);
        public ILog Trace(object message) => this.Write("TRACE", message);

        private ILog Write(string level, object message)
        {
            Console.Error.WriteLine($"{level} [{logId}] {message}");
            return this;
        }
    }
}

namespace Torritix.TechHub.Common.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DtpPluginAttribute(string id, string name, string description) : Attribute
    {
        public string Id => id;
        public string Name => name;
        public string Description => description;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class PluginRequiresAttribute : Attribute
    {
        public string Id { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
    }
}

namespace Torritix.TechHub.Sdk.Common.Identifiers
{
    /// <summary>
    /// Identifies one item of a datatype; <see cref="All"/> asks for every item.
    /// </summary>
    public sealed record ItemId(string Value)
    {
        public static readonly ItemId All = new("*");
        public bool IsAll => this == All;
        public bool IsSpecific => !this.IsAll;
        public override string ToString() => this.Value;
    }
}

namespace Torritix.TechHub.Sdk.Exceptions
{
    public class DtpException(string message) : Exception(message);
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Extensions
{
    public static class MessageExtensions
    {
        public static ExpandoObject ToExpandoObject(this IMessage message) =>
            JsonConvert.DeserializeObject<ExpandoObject>(JsonFormatter.Default.Format(message))!;
    }
}

namespace Torritix.TechHub.Common.Utilities
{
    using Torritix.TechHub.Sdk.Common.Identifiers;

    [AttributeUsage(AttributeTargets.Method)]
    public class CollectionMethodAttribute : Attribute;

    public record CollectionDatatypeItem<T>(T Item, ItemId ItemId, DateTimeOffset Timestamp);
}

namespace Torritix.TechHub.Common.Utilities.BaseClasses
{
    using System.Collections;
    using Torritix.Client.Framework.Interfaces;
    using Torritix.TechHub.Sdk.Common.Identifiers;

    public abstract class BaseCollectorPlugin(string logId)
    {
        protected readonly ILog _log = new Log(logId);
        protected IAgent _agent = null!;

        public virtual void OnStart()
        {
        }

        /// <summary>
        /// The agent's way in: calls the [CollectionMethod] whose items are of the datatype and
        /// hands back its list.
        /// </summary>
        /// <exception cref="ArgumentException">when no collection method serves the datatype</exception>
        public IList Collect(string datatype, ItemId itemId, CancellationToken ct)
        {
            var method = this.GetType()
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.GetCustomAttribute<CollectionMethodAttribute>() != null)
                .FirstOrDefault(m => m.ReturnType.GetGenericArguments().Single().GetGenericArguments().Single().Name == datatype)
                ?? throw new ArgumentException($"datatype '{datatype}' is not collected by this plugin", nameof(datatype));
            return (IList)method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, [itemId, ct], null)!;
        }
    }
}
