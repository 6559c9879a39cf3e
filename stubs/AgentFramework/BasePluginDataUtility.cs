// Stand-in for the Genoa plugin common library's plugin cache (Torritix.Genoa.Agent.Plugin.Common.Utilities):
// a plugin's data kept as JSON in the agent's data folder.
using System;
using System.IO;
using Newtonsoft.Json;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Genoa.Agent.Plugin.Common.Utilities
{
    public interface IPolicyReceiverPluginData
    {
        long PolicyIteration { get; set; }
    }

    public abstract class BasePluginDataUtility<T> where T : IPolicyReceiverPluginData, new()
    {
        // Monitor locks are reentrant: plugins read and update their data inside each other's delegates.
        private readonly object _dataLock = new();
        private readonly string _cacheFile;
        private readonly T _data;

        protected BasePluginDataUtility(IAgent agent, ILog log)
        {
            _cacheFile = Path.Combine(agent.AgentDataDirectory, PluginCacheIdentifier + ".json");
            bool found = File.Exists(_cacheFile);
            _data = found ? JsonConvert.DeserializeObject<T>(File.ReadAllText(_cacheFile)) : new T();
            log.Debug($"Plugin cache {_cacheFile} {(found ? "loaded" : "not found, starting empty")}");
        }

        protected abstract string PluginCacheIdentifier { get; }

        public TResult ReadPluginData<TResult>(Func<T, TResult> readData)
        {
            lock (_dataLock)
            {
                return readData(_data);
            }
        }

        public void UpdatePluginData(Action<T> updateData)
        {
            lock (_dataLock)
            {
                updateData(_data);
            }
        }

        /// <summary>
        /// Writes the data to a temporary file and moves it over the cache file, so a cache file is always whole.
        /// </summary>
        public void SecureSavePluginCache()
        {
            lock (_dataLock)
            {
                File.WriteAllText(_cacheFile + ".tmp", JsonConvert.SerializeObject(_data, Formatting.Indented));
                File.Move(_cacheFile + ".tmp", _cacheFile, true);
            }
        }
    }
}
