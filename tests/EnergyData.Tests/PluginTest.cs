/*
 * Gives each test a new temp data folder with a StandInAgent on it, the machine's environment
 * variables reset, and a free loopback port in GENOA_SERVICE_URL. Helpers start plugins with a
 * policy built from the example host's policy.json, wait for log lines, read the cache, the queued
 * gzip files and the uploaded files, and can launch the upload service as a dotnet process on that
 * port. Dispose stops every plugin still running, kills the service and deletes the folder.
 * Environment variables are process-wide, which is why parallel runs are disabled for the whole
 * assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Newtonsoft.Json.Linq;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.EnergyData;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EnergyData.Tests
{
    /// <summary>
    /// A data folder with the stand-in agent on it, the machine settings reset, and the plugins and service a test starts.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        /// <summary>
        /// Id the power broadcast events are raised on through the agent.
        /// </summary>
        protected const string PowerEventId = "{0C8444C4-22DF-4C24-86DE-0198B828DEEF}";
        protected static readonly string RepoRoot = FindRepoRoot();
        /// <summary>
        /// The first line of the sample srum.csv, the header powercfg writes; filtered files carry
        /// it with a ServiceTag column put in front.
        /// </summary>
        protected static readonly string RawHeader = File.ReadLines(Path.Combine(RepoRoot, "stubs", "powercfg", "srum.csv")).First();
        /// <summary>
        /// Read once, so each test rebuilds PATH from the value at start-up and doesn't keep
        /// prepending to it.
        /// </summary>
        private static readonly string OriginalPath = Environment.GetEnvironmentVariable("PATH");

        protected readonly string DataFolder;
        protected readonly string PluginFolder;
        protected readonly string Uploads;
        protected readonly StandInAgent Agent;
        /// <summary>
        /// Every plugin a test starts, so that Dispose can stop any the test left running.
        /// </summary>
        private readonly List<EnergyDataPlugin> _plugins = new();
        private Process _service;

        protected PluginTest()
        {
            // Puts the stubs/powercfg folder first, so the plugin runs the powercfg found there.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(RepoRoot, "stubs", "powercfg") + Path.PathSeparator + OriginalPath);
            // A supported chassis by default; a test that needs an unsupported one clears it.
            Environment.SetEnvironmentVariable("AGENT_CHASSIS_TYPE", "LAPTOP");
            // Cleared so that a value set by an earlier test doesn't carry over.
            foreach (string name in new[] { "AGENT_SERVICE_TAG", "AGENT_SERVICE_STATUS_DPS", "AGENT_WMI_AVAILABLE", "POWERCFG_SRUM_CSV" })
            {
                Environment.SetEnvironmentVariable(name, null);
            }
            // The port is only known to be free when it is probed; the service is started on it
            // later, if at all.
            Environment.SetEnvironmentVariable("GENOA_SERVICE_URL", $"http://127.0.0.1:{FreePort()}");

            // A new folder for each test, so caches, queues and logs from earlier tests are never
            // read back.
            DataFolder = Directory.CreateTempSubdirectory("energydata-").FullName;
            PluginFolder = Path.Combine(DataFolder, "EnergyData");
            Uploads = Path.Combine(DataFolder, "uploads");
            Agent = new StandInAgent(DataFolder);
        }

        protected string LogText
        {
            get
            {
                // FileShare.ReadWrite lets the log be read while the plugin still holds it open
                // for writing; each access reads the whole file again.
                using var reader = new StreamReader(new FileStream(Path.Combine(DataFolder, "agent.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                return reader.ReadToEnd();
            }
        }

        /// <summary>The example host's policy.json with the test's changes.</summary>
        protected static string Policy(Action<JObject> change = null)
        {
            JObject policy = JObject.Parse(File.ReadAllText(Path.Combine(RepoRoot, "examples", "EnergyDataHost", "policy.json")));
            // The change edits the parsed JObject in place, for example p => p["Enabled"] = false.
            change?.Invoke(policy);
            return policy.ToString();
        }

        protected static PluginPolicy PluginPolicy(string policy, long iteration = 1)
        {
            // PolicyIteration is what the plugin compares to skip a policy that isn't newer unless
            // it is forced.
            return new PluginPolicy { PolicyVersion = "1", PolicyIteration = iteration, Policy = policy };
        }

        protected EnergyDataPlugin StartPlugin(string policy = null, long iteration = 1)
        {
            EnergyDataPlugin plugin = new(Agent);
            // Tracked before Start, so Dispose still stops it if Start throws.
            _plugins.Add(plugin);
            plugin.Start();
            if (policy != null)
            {
                plugin.OnSetPolicies(PluginPolicy(policy, iteration), false);
                // The log is shared by every plugin in a test, so a second plugin's wait can be
                // met by the first plugin's line.
                WaitUntil(() => LogText.Contains("ProcessPluginPolicy - End"));
            }
            return plugin;
        }

        protected void StopPlugin(EnergyDataPlugin plugin)
        {
            plugin.Stop();
            // Removed so Dispose doesn't stop it a second time.
            _plugins.Remove(plugin);
        }

        protected EnergyDataManagerData ReadCache()
        {
            // Reads the saved cache through a separate utility and log and returns the
            // deserialized object as it is.
            return new EnergyDataManagerDataUtility(Agent, new Log(DataFolder, "TEST")).ReadPluginData(cache => cache);
        }

        /// <summary>Starts the Genoa service stand-in at GENOA_SERVICE_URL, saving into Uploads.</summary>
        protected void StartService()
        {
            string url = Environment.GetEnvironmentVariable("GENOA_SERVICE_URL");
            Uri uri = new(url);
            // The dll is resolved from the test output folder, and the uploads path is quoted
            // because it may hold spaces.
            _service = Process.Start(new ProcessStartInfo("dotnet", $"GenoaService.dll --urls {url} --uploads \"{Uploads}\"")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true
            });
            // Polls until a TCP connect succeeds, which means the service is listening; after 30
            // seconds WaitUntil fails the test.
            WaitUntil(() =>
            {
                using TcpClient client = new();
                try { client.Connect(uri.Host, uri.Port); return true; }
                catch (SocketException) { return false; }
            });
        }

        /// <summary>
        /// The service creates the uploads folder only when it starts, so before that there are no
        /// files.
        /// </summary>
        protected string[] UploadedFiles => Directory.Exists(Uploads) ? Directory.GetFiles(Uploads) : Array.Empty<string>();

        /// <summary>
        /// Directory.GetFiles throws if the plugin folder hasn't been created yet.
        /// </summary>
        protected string[] QueuedFiles => Directory.GetFiles(PluginFolder, "*.gz");

        /// <summary>A record in powercfg's format.</summary>
        protected static string Row(string appId, string userId, DateTime time)
        {
            // The time is written as yyyy-MM-dd:HH:mm:ss.ffff, with four fractional digits, so
            // times that must compare equal later should fall on whole minutes.
            return $"{appId},{userId},{time:yyyy-MM-dd:HH:mm:ss.ffff},1,1,0,0,1,Active,0,1,60000,0x3F,0,100,0,50,1,1,0,1,0,0,100,153";
        }

        /// <summary>A filtered CSV of records whose app ids are random, so that it hardly compresses.</summary>
        protected static string[] WriteFilteredCsv(string path, int count)
        {
            // GetBytes(64) gives 128 hex characters for each app id.
            string[] records = Enumerable.Range(0, count)
                .Select(i => "TAG," + Row(Convert.ToHexString(RandomNumberGenerator.GetBytes(64)), "user", DateTime.UtcNow))
                .ToArray();
            // The header gets a ServiceTag column, just as each record starts with TAG.
            File.WriteAllLines(path, records.Prepend("ServiceTag," + RawHeader));
            return records;
        }

        protected static string[] ReadGzipLines(string path)
        {
            using StreamReader reader = new(new GZipStream(File.OpenRead(path), CompressionMode.Decompress));
            // Splits on Environment.NewLine and drops empty entries, so a trailing newline adds no
            // empty line.
            return reader.ReadToEnd().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        }

        protected static void WaitUntil(Func<bool> condition, int seconds = 30)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Fails the test with this message once the limit has passed; otherwise it checks
                // again every 100 ms.
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out waiting");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // Plugins are stopped first, so nothing is writing into the data folder while it is
            // being deleted.
            foreach (EnergyDataPlugin plugin in _plugins)
            {
                plugin.Stop();
            }
            if (_service != null)
            {
                // Kill(true) ends the dotnet host together with any child processes.
                _service.Kill(true);
                _service.WaitForExit();
            }
            Directory.Delete(DataFolder, true);
        }

        private static int FreePort()
        {
            // Port 0 makes the OS pick a free port; it is read back and then released.
            TcpListener listener = new(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindRepoRoot()
        {
            string folder = AppContext.BaseDirectory;
            // Walks up from the output folder to the folder holding EnergyData.slnx; at the root
            // GetDirectoryName returns null and Path.Combine throws.
            while (!File.Exists(Path.Combine(folder, "EnergyData.slnx")))
            {
                folder = Path.GetDirectoryName(folder);
            }
            return folder;
        }
    }
}
