// Stand-in for the telemetry agent's framework: the agent is the host program, so this only holds
// the plug-in objects that the host registers and hands them to the plug-ins that look for them.
namespace Torritix.Client.Framework.Common
{
    public enum PluginResolution { LocalOnly }
}

namespace Torritix.Client.Framework.Interfaces
{
    using Torritix.Client.Framework.Common;

    public interface IAgent
    {
        IPluginManager? PluginManager { get; }
    }

    public interface IPluginManager
    {
        IEnumerable<T> FindPluginsByType<T>(PluginResolution resolution);
    }

    public class PluginManager : IPluginManager
    {
        private readonly List<object> _plugins = new();

        public void Register(object plugin) => this._plugins.Add(plugin);

        public IEnumerable<T> FindPluginsByType<T>(PluginResolution resolution) => this._plugins.OfType<T>();
    }

    public class Agent : IAgent
    {
        public PluginManager Plugins { get; } = new();

        public IPluginManager? PluginManager => this.Plugins;
    }
}
