// Stand-in for the Torritix Genoa agent (Torritix.Client.Framework.Interfaces): the service that hosts the plugins.
// It keeps event handlers per event id and lets its host raise an event to them, and logs what plugins report.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;

namespace Torritix.Client.Framework.Interfaces
{
    public enum AgentState
    {
        Running,
        Stopping
    }

    public interface IAgent
    {
        string AgentDataDirectory { get; }
        AgentState State { get; }
        void RegisterForEvent(string eventId, EventHandler<EventManagerArgs> handler);
        void UnregisterForEvent(string eventId, EventHandler<EventManagerArgs> handler);
        void NotifyPluginStateChanged();
        void NotifyInventory(string source, InventoryNotification notification);
    }

    public sealed class StandInAgent : IAgent
    {
        private readonly Dictionary<string, EventHandler<EventManagerArgs>> _handlers = new();
        private readonly List<InventoryNotification> _inventoryNotifications = new();
        private readonly ILog _log;

        public StandInAgent(string dataDirectory)
        {
            AgentDataDirectory = Path.GetFullPath(dataDirectory);
            Directory.CreateDirectory(AgentDataDirectory);
            _log = new Log(AgentDataDirectory, "AGENT");
        }

        public string AgentDataDirectory { get; }

        public AgentState State { get; set; } = AgentState.Running;

        public IReadOnlyList<InventoryNotification> InventoryNotifications
        {
            get { lock (_inventoryNotifications) return _inventoryNotifications.ToList(); }
        }

        public void RegisterForEvent(string eventId, EventHandler<EventManagerArgs> handler)
        {
            lock (_handlers)
            {
                _handlers.TryGetValue(eventId, out var handlers);
                _handlers[eventId] = handlers + handler;
            }
        }

        public void UnregisterForEvent(string eventId, EventHandler<EventManagerArgs> handler)
        {
            lock (_handlers)
            {
                _handlers.TryGetValue(eventId, out var handlers);
                _handlers[eventId] = handlers - handler;
            }
        }

        /// <summary>
        /// Raises an event to the handlers registered for its id; returns false when none is registered.
        /// </summary>
        public bool RaiseEvent(string eventId, EventManagerArgs args)
        {
            EventHandler<EventManagerArgs> handlers;
            lock (_handlers)
            {
                _handlers.TryGetValue(eventId, out handlers);
            }
            _log.Info($"Raising event {eventId} to {handlers?.GetInvocationList().Length ?? 0} handler(s)");
            handlers?.Invoke(this, args);
            return handlers != null;
        }

        public void NotifyPluginStateChanged()
        {
            _log.Debug("Plugin state changed");
        }

        public void NotifyInventory(string source, InventoryNotification notification)
        {
            lock (_inventoryNotifications)
            {
                _inventoryNotifications.Add(notification);
            }
            _log.Info($"Inventory notification from {source}: {notification.type} {JsonConvert.SerializeObject(notification.NotificationPayload)}");
        }
    }
}

namespace Torritix.Client.Framework.Interfaces.AgentEvents
{
    public class EventManagerArgs : EventArgs
    {
    }

    public sealed class PowerBroadcastEventArgs : EventManagerArgs
    {
        public PowerBroadcastStatusChange Status { get; set; }
    }

    public enum PowerBroadcastStatusChange
    {
        PowerBroadcastStatusChange_Suspend,
        PowerBroadcastStatusChange_ResumeSuspend
    }
}
