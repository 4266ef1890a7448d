/*
 * Declares the CPU collector plugin and wires up its start-up and its five collection methods.
 * OnStart resolves the common platform services plugin and then runs each initialization step in
 * order. It catches and logs exceptions step by step, so a failure in one step does not stop the
 * rest. The collection methods take an ItemId that is either get-all or specific and filter the
 * data built in the other parts of the class. Where they check, they throw
 * ArgumentOutOfRangeException when a specific id matches nothing.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Plugins
{
    [DtpPlugin(Id, Name, Description)]
    [PluginRequires(Id = "{e61d6670-ae2c-4219-b2e8-d7aca45a8efe}", Version = "1.0.0.0")]
    public partial class CpuCollector : BaseCollectorPlugin
    {
        /// <summary>
        /// Passed to the DtpPlugin attribute as the plugin's identity.
        /// </summary>
        private const string Id = "{84f09267-20fc-4db2-9423-b47f13676b39}";
        private const string Name = "Cpu Collector Plugin";
        private const string LogId = "CpuColl";
        private const string Description = "Collect CPU static and dynamic information";
        /// <summary>
        /// Logged by OnStart when the platform services plugin cannot be resolved.
        /// </summary>
        internal const string ErrorMessage = "Failure during the collection of CPU information.";

        /// <summary>
        /// Retriever of the CPU static information
        /// </summary>
        private ICpuStaticInfoRetriever _staticRetriever;

        /// <summary>
        /// Construct an instance
        /// </summary>
        /// <param name="agent">IAgent instance</param>
        public CpuCollector(IAgent agent) : base(LogId)
        {
            // Kept for OnStart, which looks up the platform services plugin through its plugin
            // manager.
            _agent = agent;
        }
        /// <summary>
        /// OnStart
        /// </summary>
        public override void OnStart()
        {
            // Captured by the lambdas below and assigned by the first one, so that action must
            // stay first; it remains null when no plugin is found.
            ICommonPlatformServices? cps = null;
            Action[] actions = [
                () => // check the CPS
                {
                    // Searches only local plugins and uses the first match; a missing plugin
                    // manager also leaves cps null.
                    cps = _agent.PluginManager?.FindPluginsByType<ICommonPlatformServices>(PluginResolution.LocalOnly).FirstOrDefault();
                    if (cps == null)
                    {
                        _log.Error(ErrorMessage).Debug($"The Common Platform Services plugin could not be resolved.");
                    }
                },
                () => // Create the Cpu Static Info Retriever
                {
                    _staticRetriever = new CpuStaticInfoRetriever(_log, cps);
                },
                () => OnStart_IpfClient(cps),
                () => OnStart_CpuDynamicData(), // enumerate all Intel IPF data items under "Platform.CPU.Performance.*" and pick up the processor frequency
                // initialize PDH and datatype OSSystemPerf
                () => OnStart_OSSystemPerf(),
                () => OnStart_CpuPowerData(cps),
            ];
            // Runs in array order, so the IPF client is set before the dynamic-data and power
            // steps that read it.
            foreach (Action action in actions)
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    // Logs the exception and moves on, so the collector still starts with whatever
                    // steps succeeded.
                    _log.Error(ex);
                }
            }
        }
        #region Datatype "Cpu averaged load/ utilization and frequency info" (CpuDynamicData)
        /// <summary>
        /// Collector method for datatype 'CpuDynamicData'.
        /// </summary>
        /// <param name="itemId">specific or get-all ItemId</param>
        /// <param name="ct">this method might be called repeatedly over the time. 
        /// If <see cref="CancellationToken.IsCancellationRequested"/> is true when you retrieve the token,
        /// your collection should be over ASAP.</param>
        /// <returns>a list of <see cref="CollectionDatatypeItem{TItem}"/> that holds the datatype item</returns>
        /// <exception cref="ArgumentOutOfRangeException">when the ItemId is not supported by the plugin</exception>
        [CollectionMethod]
        private List<CollectionDatatypeItem<CpuDynamicData>> CollectDynamicData(ItemId itemId, CancellationToken ct)
        {
            // One timestamp is shared by all items of this call.
            var ts = DateTimeOffset.UtcNow;
            // GetAllCpuDynamicData runs once here and returns a dictionary. The deferred Where and
            // Select are then enumerated by both Any and ToList, which creates the items twice but
            // samples the counters only once.
            var query = this.GetAllCpuDynamicData()
                .Where(i => itemId.IsAll || itemId == new ItemId(i.Key))
                .Select(i => new CollectionDatatypeItem<CpuDynamicData>(i.Value, new ItemId(i.Key), ts))
                ;
            // A get-all request with no CPUs returns an empty list instead of throwing.
            if (!itemId.IsAll && !query.Any())// no data found for ItemId
                throw new ArgumentOutOfRangeException(nameof(itemId), $"'{itemId}' is not found");
            return query.ToList();
        }
        #endregion
        #region Datatype "Cpu static information" (CpuStaticInfo)
        [CollectionMethod]
        private List<CollectionDatatypeItem<CpuStaticInfo>> CollectStaticInfo(ItemId itemId, CancellationToken ct)
        {
            // A get-all request returns the retriever's list as it is.
            List<CollectionDatatypeItem<CpuStaticInfo>> wholeList = this._staticRetriever.GetCpuInformation();
            if (itemId.IsAll) return wholeList;
            var query = wholeList.Where(item => item.ItemId == itemId);
            if (!query.Any()) throw new ArgumentOutOfRangeException(nameof(itemId), $"ItemId {itemId} is not found");
            return query.ToList();
        }
        #endregion
        #region Datatype "Static power info for the Cpu"
        [CollectionMethod]
        private List<CollectionDatatypeItem<CpuStaticPowerData>> CollectStaticPowerData(ItemId itemId, CancellationToken ct)
        {
            // Throws InvalidOperationException when there is no MSR reader; that exception is not
            // caught here.
            var query = this.GetCpuStaticPowerData(itemId);
            // GetCpuStaticPowerData has already filtered and built the list, so Any here only
            // checks that the requested socket exists.
            if (itemId.IsSpecific && (!query.Any()))
                throw new ArgumentOutOfRangeException(nameof(itemId), $"{itemId}");
            return query.Select(i => new CollectionDatatypeItem<CpuStaticPowerData>(i.msg, i.itemId, DateTimeOffset.UtcNow))
                .ToList();
        }
        #endregion
        #region Datatype "Dynamic power info for the Cpu" (CpuDynamicPowerData)
        [CollectionMethod]
        private List<CollectionDatatypeItem<CpuDynamicPowerData>> CollectDynamicPowerData(ItemId itemId, CancellationToken ct)
        {
            var query = this.GetCpuDynamicPowerData(itemId);
            // Applies the same check to dynamic data; each item gets its own UtcNow timestamp as
            // the Select runs.
            if (itemId.IsSpecific && (!query.Any()))
                throw new ArgumentOutOfRangeException(nameof(itemId), $"{itemId}");
            return query.Select(i => new CollectionDatatypeItem<CpuDynamicPowerData>(i.msg, i.itemId, DateTimeOffset.UtcNow))
                .ToList();
        }
        #endregion
    }
}
