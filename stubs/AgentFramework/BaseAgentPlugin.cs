// Stand-in for the Genoa plugin common library's plugin base (Torritix.Genoa.Agent.Plugin.Common): runs a plugin's
// start, its worker thread and its stop, and the lookups the plugins share.
using System.Threading;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Interfaces.DataModels;

namespace Torritix.Genoa.Agent.Plugin.Common
{
    public abstract class BaseAgentPlugin
    {
        private readonly ManualResetEvent _stopEvent = new(false);
        private Thread _workerThread;

        protected BaseAgentPlugin(IAgent agent, string name)
        {
            Agent = agent;
            Log = new Log(agent.AgentDataDirectory, name);
        }

        protected IAgent Agent { get; }

        protected ILog Log { get; }

        protected object SyncObject { get; } = new();

        protected AutoResetEvent WakeUpEvent { get; } = new(false);

        /// <summary>
        /// Milliseconds the worker waits between two OnPluginProcess calls; -1, the default, waits for WakeUpEvent alone.
        /// </summary>
        protected int ThreadSleepTime { get; set; } = -1;

        protected abstract string PluginDescription { get; }

        public abstract AgentPluginInfo GetAgentPluginInfo();

        protected virtual void OnPluginStarting()
        {
        }

        protected virtual void OnPluginProcess()
        {
        }

        protected virtual void OnPluginStopping()
        {
        }

        public void Start()
        {
            Log.Info($"Starting: {PluginDescription}");
            OnPluginStarting();
            _stopEvent.Reset();
            _workerThread = new Thread(RunWorker) { IsBackground = true };
            _workerThread.Start();
        }

        public void Stop()
        {
            _stopEvent.Set();
            _workerThread?.Join();
            _workerThread = null;
            OnPluginStopping();
        }

        private void RunWorker()
        {
            do
            {
                OnPluginProcess();
            }
            while (WaitHandle.WaitAny(new WaitHandle[] { _stopEvent, WakeUpEvent }, ThreadSleepTime) != 0);
        }
    }

    public static class PluginLookup
    {
        public static class EnergyData
        {
            public const string Guid = "{E3E88A97-BDFA-4E00-BB4E-E52EADF9D3EC}";
            public const string ApiVersion = "1.0";
        }
    }

    /// <summary>
    /// A provider state that changed, as sent in a providerStateChange inventory notification.
    /// </summary>
    public sealed class ChangedInfo(string name, object oldValue, object newValue)
    {
        public string Name { get; } = name;
        public object OldValue { get; } = oldValue;
        public object NewValue { get; } = newValue;
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.Resources
{
    public static class Resources
    {
        public const string PluginDescriptionEnergyData = "Collects the machine's energy estimation records and uploads them to the Genoa service.";
        public const string ManagerStateActive = "Active";
        public const string ManagerStateStarting = "Starting";
        public const string ManagerStateStopped = "Stopped";
        public const string ManagerStateNoPolicy = "NoPolicy";
        public const string ManagerStateDisabled = "Disabled";
        public const string ManagerStateUnknown = "Unknown";
        public const string logMsgManagerStateActive = "Manager state changed to Active.";
        public const string logMsgManagerStateStarting = "Manager state changed to Starting.";
        public const string logMsgManagerStateStopped = "Manager state changed to Stopped.";
        public const string logMsgManagerStateNoPolicy = "Manager state changed to NoPolicy: waiting for a policy.";
        public const string logMsgManagerStateDisabled = "Manager state changed to Disabled by policy.";
        public const string logMsgNoAgentDataHandlerPlugin = "No agent data handler plugin.";
    }
}
