/*
 * Periodically runs an energy-data generator that writes E3 CSV files, splits them by a policy-set
 * size and enqueues them in a Genoa queue, whose trim, aggregate and upload callbacks batch the
 * files and POST them to the Genoa service, deleting them after a successful upload. Policy
 * arrives through OnSetPolicies and is processed on a background task. That task validates and
 * migrates it, persists the policy iteration, sets the manager state, restarts the queue and
 * starts a self-rescheduling dependency-check timer. OnPluginProcess, run on the base plugin
 * thread, compares the time since the high water mark with the policy interval. It then either
 * starts generation on a task or arms a timer that sets _triggerDataGeneration and wakes the
 * thread. Manager state, the trigger flag and cached plugin data are shared across these threads
 * under _syncObject, and one cancellation token source links background work to plugin stop. Power
 * suspend and resume events save the queue to disk and load it back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Genoa.Agent.Interfaces;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.Common;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.GenoaQueue;
using Torritix.Genoa.Agent.Plugin.Common.GenoaRestProvider;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Policy;
using Torritix.Genoa.Agent.Plugin.Common.Policy.EnergyData;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;
using RestSharp;
namespace Torritix.Genoa.Agent.Plugin.EnergyData
{
    /// <summary>
    /// Energy Data Plugin responsible for all energy data of the client system
    /// It interacts with on demand/background task handler to process collected energy data
    /// </summary>
    [Plugin("{E3E88A97-BDFA-4E00-BB4E-E52EADF9D3EC}", "Energy Data Reporting Plugin", Version = "1.0")]
    [PluginRequires(Id = "{6D5932FF-4BB6-47E7-B486-D233E7991ABC}", Version = "1.0")]
    public sealed class EnergyDataPlugin : BaseAgentPlugin, IReceivesPolicy
    {
        /// <summary>
        /// Subfolder name under the agent data directory; the constructor combines it into
        /// _pluginDataFolderPath, which is passed to the generator as its working folder.
        /// </summary>
        private const string _pluginDataFolder = "EnergyData";
        private readonly string _pluginDataFolderPath;
        /// <summary>
        /// The energy data manager data utility reference
        /// </summary>
        private IEnergyDataManagerDataUtility energyDataMgrDataUtility;

        /// <summary>
        ///  ManagerState is used to keep track of the state of the plugin
        /// </summary>
        private ManagerState _managerState;

        /// <summary>
        /// EnergyDataPolicy default data points in the energy data policy in the JSON blob
        /// </summary>
        private EnergyDataPolicy_V1 _energyDataPolicy;

        /// <summary>
        /// Chassis types for which the constructor marks E3 data as available. On any other chassis
        /// _isE3DataAvailableOnDevice stays false, so ProcessPolicy never starts the queue thread
        /// or the dependency-check timer, although the plugin still loads and reports its state.
        /// </summary>
        public static readonly List<ChassisTypes> e3SupportedChassisTypes = new List<ChassisTypes>
        {
            ChassisTypes.DESKTOP,
            ChassisTypes.LAPTOP,
            ChassisTypes.NOTEBOOK,
            ChassisTypes.SPACEWEIGHT,
            ChassisTypes.ULTRASLIM,
            ChassisTypes.TABLET,
            ChassisTypes.BLADE,
            ChassisTypes.BLADE_ENCLOSURE,
            ChassisTypes.CONVERTIBLE
        };

        /// <summary>
        /// Cancelled in OnPluginStopping. Its token is passed to the generation and policy tasks
        /// and checked at explicit cancellation points, and the catch filters compare against it so
        /// that only cancellations from this source are treated as an expected stop.
        /// </summary>
        private readonly CancellationTokenSource _tokenSource;

        /// <summary>
        /// Set once in the constructor from the chassis type and never changed afterwards; it gates
        /// both queue start in ConfigureAndStartGenoaQueue and the dependency-check timer in
        /// ProcessPolicy.
        /// </summary>
        private readonly bool _isE3DataAvailableOnDevice;

        /// <summary>
        /// Starts true so the first OnPluginProcess pass while Active can generate at once if the
        /// interval has elapsed. It is cleared when a generation task is launched and set again
        /// only by the data-generation timer callback, so a new run must wait for a timer tick.
        /// </summary>
        private bool _triggerDataGeneration;

        /// <summary>
        /// Periodic timer created lazily by ResetDataGenerateTimer. It is disposed and nulled on
        /// stop and whenever an enabled policy is applied, so the next reset creates a fresh timer
        /// with the current interval.
        /// </summary>
        private Timer _dataGenerationTimer;

        /// <summary>
        /// FileVersion of this assembly, read in the constructor and reported as PluginVersion in
        /// GetAgentPluginInfo.
        /// </summary>
        private readonly string _pluginFileVersion = string.Empty;

        /// <summary>
        /// One-shot timer that reschedules itself after each dependency check; the stop event below
        /// tells a running callback not to reschedule, which is how StopDepCheckTimer ends the
        /// cycle.
        /// </summary>
        private Timer _checkDepTimer;
        private ManualResetEvent _checkDepTimerStopEvent;

        #region Public Interface

        /// <summary>
        /// Event indicators for health check
        /// </summary>
        public event EventHandler PluginStarted;

        /// <summary>
        /// Raised at the end of a successful OnPluginStopping, after the queue, cache and timers
        /// have been shut down, as the counterpart of PluginStarted.
        /// </summary>
        public event EventHandler PluginStopped;

        /// <summary> Holds Raw data for this handler. Data is saved in this policy area before being processed.</summary>
        public Common.Interfaces.IGenoaQueue RawDataList;

        #endregion Public Interface

        /// <summary>
        /// Guards manager state, the trigger flag, the plugin-info snapshot and several cached
        /// plugin-data reads and updates, which are touched from the plugin thread, timer callbacks
        /// and policy or generation tasks.
        /// </summary>
        private readonly object _syncObject = new object();

        /// <summary>
        /// Rest provider object used to communicate to Genoa Service
        /// </summary>
        private IGenoaRestProvider _restProvider;

        /// <summary>
        /// Created in OnPluginStarting. Every inventory notification goes through it, and the
        /// null-conditional calls make notifications sent before start into no-ops.
        /// </summary>
        private InventoryNotifier _notifier;

        /// <summary>
        /// Last known availability of the energy-data service and of WMI; CheckDependencies
        /// compares each fresh reading with these so that a providerStateChange notification is
        /// sent only when a value actually changes.
        /// </summary>
        private readonly EnergyDataDependencies _energyDataDeps = new EnergyDataDependencies();

        /// <summary>
        /// Initialize the general resource used for this plugin
        /// </summary>
        public EnergyDataPlugin(Torritix.Client.Framework.Interfaces.IAgent agent)
            : base(agent, "ENERGY")
        {
            // create plugin data folder if not exist
            _pluginDataFolderPath = Path.Combine(agent.AgentDataDirectory, _pluginDataFolder);

            // The folder is created before any other setup so that the generator always has a
            // directory to write its CSV files into.
            if (!Directory.Exists(_pluginDataFolderPath))
            {
                Directory.CreateDirectory(_pluginDataFolderPath);
            }

            _tokenSource = new CancellationTokenSource();
            // Starting with the flag set means generation is gated only by elapsed time on the
            // first active pass, not by a timer tick.
            _triggerDataGeneration = true;
            _isE3DataAvailableOnDevice = false;

            // The chassis is read once; a device whose chassis type later differs is not
            // re-evaluated while the plugin lives.
            var chassisType = SystemInfo.GetCurrentChassisType();

            if (e3SupportedChassisTypes.Contains(chassisType))
            {
                _isE3DataAvailableOnDevice = true;
            }
            else
            {
                // Only a warning is logged here; the plugin keeps running and accepts policy, but
                // all E3 generation and upload work is skipped.
                Log?.Warning($"{nameof(EnergyDataPlugin)} The device of chassis type {chassisType}" +
                             $" does not support E3 data. The plugin {nameof(EnergyDataPlugin)} will be disabled.");
            }

            try
            {
                // The version comes from the file version resource of the executing assembly's
                // file; any failure is logged and rethrown, so the plugin is not constructed
                // without it.
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                _pluginFileVersion = fileVersionInfo.FileVersion;
            }
            catch (Exception e)
            {
                Log?.Error("EnergyDataPlugin: Exception: " + e.Message);
                Log?.Trace("EnergyDataPlugin: Stack Trace: " + e.StackTrace);
                throw;
            }

            // Power events are registered for the plugin's lifetime and unregistered at the end of
            // OnPluginStopping.
            agent.RegisterForEvent("{0C8444C4-22DF-4C24-86DE-0198B828DEEF}", OnPowerBroadcastEvent);
        }

        /// <summary>
        /// This overrides the default base agent plugin implementation to have this plugin take ownership of the thread
        /// and raise an event that plugin monitor is still watching and ready to work
        /// </summary>
        protected override void OnPluginProcess()
        {
            try
            {
                // Only the Active state, which ProcessPolicy sets for an enabled policy, does any
                // scheduling work; every other state just logs and returns.
                if (_managerState == ManagerState.Active)
                {
                    lock (_syncObject)
                    {
                        // Elapsed time since the last recorded generation. Example: interval 3600
                        // s and HighWaterMark 1000 s ago gives nextCheckInSeconds 2600, so no run
                        // and the timer is set for 2600 s. A HighWaterMark of DateTime.MinValue
                        // gives a huge elapsed time and a negative result, so generation runs.
                        var diffTimeSpan = DateTime.UtcNow - energyDataMgrDataUtility.ReadPluginData(managerData => managerData.HighWaterMark);
                        long nextCheckInSeconds = (long)(new TimeSpan(0, 0, _energyDataPolicy.DataGenerateIntervalSeconds) - diffTimeSpan).TotalSeconds;

                        Log?.Debug($"{nameof(OnPluginProcess)}: 1 secondsSinceLastEnergyDataRun: {diffTimeSpan} nextCheckInSeconds:{nextCheckInSeconds}");

                        // Both checks are needed: the flag stops a second task while one is
                        // pending or before the timer fires, and the time check stops early runs
                        // when the thread wakes for other reasons.
                        if (_triggerDataGeneration && nextCheckInSeconds <= 0)
                        {
                            // Cleared under the lock before the task is queued so that a
                            // concurrent wake-up cannot launch a second generation.
                            _triggerDataGeneration = false;
                            // Generation runs off the plugin thread so this method returns
                            // quickly; GenerateEnergyData re-arms the timer in its finally block
                            // whatever the outcome.
                            Task.Run(() => 
                            { 
                                try
                                {
                                    GenerateEnergyData(_tokenSource.Token);
                                }
                                catch(OperationCanceledException oce) when (oce.CancellationToken == _tokenSource.Token)
                                {
                                    Log.Warning($"{nameof(OnPluginProcess)} GenerateEnergyData canceled.");
                                }
                                catch(Exception e)
                                {
                                    Log.Error($"{nameof(OnPluginProcess)} GenerateEnergyData exception. " + e.Message);
                                    Log?.Trace($"{nameof(OnPluginProcess)}: Stack Trace: " + e.StackTrace);
                                }

                            }, _tokenSource.Token);
                        }
                        else
                        {
                            // If time remains, the timer fires after the remaining seconds. If
                            // time has passed but the flag is false because a run is still
                            // pending, the full interval is used. Example: nextCheckInSeconds -5
                            // with the flag false gives a delta equal to
                            // DataGenerateIntervalSeconds.
                            TimeSpan delta = new TimeSpan(0, 0, nextCheckInSeconds > 0 ? (int)nextCheckInSeconds : _energyDataPolicy.DataGenerateIntervalSeconds);
                            Log?.Debug($"{nameof(OnPluginProcess)}: 2 nextCheckInSeconds: {nextCheckInSeconds} secondsSinceLastEnergyDataRun: {diffTimeSpan} nextInterval:{delta}");
                            ResetDataGenerateTimer(delta);
                            var nextInterval = DateTime.UtcNow.Add(delta);
                            Log?.Info($"EnergyData generation not triggered. Next run on/after {nextInterval} UTC (local time: {nextInterval.ToLocalTime()})");
                        }
                    }
                }
                else
                {
                    Log?.Info($"{nameof(OnPluginProcess)}: No data generated Plugin state is not active. Current State:{_managerState}");
                }
            }
            catch (Exception e)
            {
                Log?.Error("OnPluginProcess: Exception Message: " + e.Message);
                Log?.Trace("OnPluginProcess: Stack Trace: " + e.StackTrace);
            }
        }

        /// <summary>
        /// Initialize Genoa Queue object for upload and rest object for uploads
        /// </summary>
        protected override void OnPluginStarting()
        {
            //This method is for any initialization work that needs to be done when the plugin is initializing
            SetManagerState(ManagerState.Starting);

            try
            {
                // The queue, REST provider, data utility and notifier are all created here; policy
                // processing, power events and stop dereference them directly, so they depend on
                // this method having run first.
                RawDataList = new GenoaQueue(Agent, Log, "EnergyDataQueue");
                _restProvider = new GenoaRestProvider(Agent, Log);
                energyDataMgrDataUtility = new EnergyDataManagerDataUtility(Agent, Log);
                _notifier = new InventoryNotifier(Agent, GetAgentPluginInfo(), "{E3E88A97-BDFA-4E00-BB4E-E52EADF9D3EC}", () => Log);
                // The state moves to NoPolicy only if it is still Starting, so a state already set
                // by a concurrently running policy task is not overwritten.
                if (_managerState == ManagerState.Starting)
                {
                    SetManagerState(ManagerState.NoPolicy);
                }
                
                // The first inventory notification carries the state set just above, through
                // GetAgentPluginInfo.
                NotifyInventory();
                PluginStarted?.Invoke(this, EventArgs.Empty); // raise plugin started indicator for health check
            }
            catch (Exception e)
            {
                Log?.Error($"Failure during plugin start");
                Log?.Error(e.ToString());
            }
        }

        /// <summary>
        /// Callback for PowerBroadcastEvent
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnPowerBroadcastEvent(object sender, EventManagerArgs e)
        {
            // Only PowerBroadcastEventArgs are handled; any other argument type is logged and
            // ignored.
            var args = e as PowerBroadcastEventArgs;

            if (args == null)
            {
                Log?.Error($"OnPowerBroadcastEvent: args is not valid.");
                return;
            }

            Log?.Debug($"{nameof(OnPowerBroadcastEvent)}: Status = {args.Status}");

            switch (args.Status)
            {
                // On suspend, the queued records and the plugin cache are written to disk so that
                // they survive the sleep.
                case PowerBroadcastStatusChange.PowerBroadcastStatusChange_Suspend:
                    Log?.Trace($"OnPowerBroadcastEvent: Plugin is entering into suspension. Saving Cache.");
                    try
                    {
                        RawDataList.SaveDataToDisk();
                        energyDataMgrDataUtility.SecureSavePluginCache();
                    }
                    catch (Exception ex)
                    {
                        Log?.Error($"OnPowerBroadcastEvent: Failed saving plugin cache during suspension. Exception: " + ex.Message);
                        Log?.Trace($"OnPowerBroadcastEvent: Stack Trace: " + ex.StackTrace);
                    }
                    break;
                // On resume only the queue is reloaded, and its disk copy is deleted; the plugin
                // cache is not reloaded here, and every other power status is ignored.
                case PowerBroadcastStatusChange.PowerBroadcastStatusChange_ResumeSuspend:
                    Log.Trace($"OnPowerBroadcastEvent: Plugin is Resuming. Loading Cache.");
                    try
                    {
                        RawDataList.LoadDataAndDeleteFromDisk();
                    }
                    catch (Exception ex)
                    {
                        Log?.Error($"OnPowerBroadcastEvent: Failed load plugin cache on resume. Exception: " + ex.Message);
                        Log?.Trace($"OnPowerBroadcastEvent: Stack Trace: " + ex.StackTrace);
                    }
                    break;
            }
        }

        /// <summary>
        /// Plugin cleanup
        /// </summary>
        protected override void OnPluginStopping()
        {
            //This method is for any clean up work that needs to be done when the plugin is removed
            Log?.Trace($"OnPluginStopping: Stopping plugin.");
            try
            {
                // The dependency timer is stopped first, then the token is cancelled so running
                // tasks stop at their next cancellation point. After that the queue thread is
                // stopped, the cache is persisted and the generation timer is dropped.
                StopDepCheckTimer();
                _tokenSource?.Cancel();
                RawDataList.StopThread(true);
                energyDataMgrDataUtility.SecureSavePluginCache();
                _dataGenerationTimer?.Dispose();
                _dataGenerationTimer = null;

                // The inventory notification is sent only while the agent is still running.
                if(Agent.State == AgentState.Running)
                {
                    NotifyInventory();
                }

                PluginStopped?.Invoke(this, EventArgs.Empty); // raise plugin stopped event for health check
            }
            catch (Exception e)
            {
                Log?.Error($"Failure during plugin stop");
                Log?.Error(e.ToString());
            }
            // Unregistering and the Stopped state sit outside the try, so they happen even if part
            // of the cleanup threw.
            Agent.UnregisterForEvent("{0C8444C4-22DF-4C24-86DE-0198B828DEEF}", OnPowerBroadcastEvent);
            SetManagerState(ManagerState.Stopped);
        }

        /// <summary>
        /// Implementation of IBaseAgentPlugin which has base implementation in the Interface
        /// </summary>
        /// <returns>Agent Plugin Information for Energy Data</returns>
        public override AgentPluginInfo GetAgentPluginInfo()
        {
            AgentPluginInfo info = new AgentPluginInfo();

            // The lock makes the reported state consistent with SetManagerState, which changes the
            // state under the same lock.
            lock (_syncObject)
            {
                info.PluginName = "Energy Data Reporting Plugin";
                info.PluginGuid = PluginLookup.EnergyData.Guid;
                info.PluginVersion = _pluginFileVersion;
                info.PluginDescription = Torritix.Genoa.Agent.Plugin.Common.Resources.Resources.PluginDescriptionEnergyData;
                info.PluginApiVersion = PluginLookup.EnergyData.ApiVersion;
                info.PluginState = GetManagerStateString(_managerState);
                info.PluginEnabled = true;
                info.PoliciesEnforced = true;
            }

            return info;
        }

        /// <summary>
        /// Uses the same resource string that GetAgentPluginInfo reports as PluginDescription.
        /// </summary>
        protected override string PluginDescription => Torritix.Genoa.Agent.Plugin.Common.Resources.Resources.PluginDescriptionEnergyData;

        #region Policy

        /// <summary>
        /// Consumer for policy updates
        /// </summary>
        /// <param name="newPolicies">Plugin policy that is sent by the agent service from server. Should not be null</param>
        public void OnSetPolicies(object newPolicies, bool forceApply)
        {
            try
            {
                // A null policy puts the plugin in NoPolicy without touching the current timers or
                // queue.
                if (newPolicies == null)
                {
                    Log?.Error($"{nameof(OnSetPolicies)} - newPolicies is null");
                    SetManagerState(ManagerState.NoPolicy);
                    return;
                }

                if (newPolicies is PluginPolicy newPluginPolicy)
                {
                    // Processing runs on a task so the caller returns at once; NotifyInventory
                    // follows processing, so the reported state already reflects the new policy.
                    Task.Run(() => 
                    { 
                        try
                        {
                            ProcessPolicy(newPluginPolicy, forceApply);
                            NotifyInventory();
                        }
                        catch(OperationCanceledException oce) when (oce.CancellationToken == _tokenSource.Token)
                        {
                            Log?.Debug($"Canceled operation to process policy.");
                        }
                    }, _tokenSource.Token);

                    Log?.Info($"{nameof(OnSetPolicies)} - newPolicies set");
                    return;
                }

                // Reached only when newPolicies is not a PluginPolicy; the state falls back to
                // NoPolicy.
                SetManagerState(ManagerState.NoPolicy);
                Log?.Error($"{nameof(OnSetPolicies)} - newPolicies is wrong type");
            }
            catch (OperationCanceledException oce) when (oce.CancellationToken == oce.CancellationToken)
            {
                Log?.Trace($"OnSetPolicies: Canceled before processing received policy.");
            }
            catch (Exception e)
            {
                Log?.Error($"OnSetPolicies: Exception: " + e.Message);
                Log?.Trace($"OnSetPolicies: Stack Trace: " + e.StackTrace);
            }
        }

        /// <summary>
        /// Runs the same validation and migration as ProcessPolicy but applies nothing; a null
        /// result means the policy is rejected.
        /// </summary>
        public bool IsValid(PluginPolicy rawPolicy)
        {
            return EnergyDataPolicyManagement.GetInstance(Log).ValidateAndMigrate(rawPolicy) != null;
        }

        /// <summary>
        /// Configure the data generate timer to trigger data generation at the specified interval
        /// </summary>
        private void ResetDataGenerateTimer(TimeSpan delta)
        {
            try
            {
                // Due time and period are both delta, so the timer keeps firing every delta until
                // it is changed. Each tick only sets the flag and wakes the thread, and
                // OnPluginProcess decides whether to generate.
                if (_dataGenerationTimer == null)
                {
                    _dataGenerationTimer = new Timer(OnDataGenerationTimerCallback, null, delta, delta);
                }
                else
                {
                    _dataGenerationTimer.Change(delta, delta);
                }
                Log?.Info($"Energy data generation triggers in {delta}");
            }
            catch (Exception e)
            {
                Log?.Error("ResetDataGenerateTimer: Failed to reset energy data generation timer: " + e.Message);
                Log?.Trace("ResetDataGenerateTimer: Stack Trace: " + e.StackTrace);
            }
        }

        /// <summary>
        /// Timer callback that runs on a thread-pool thread; it only raises the trigger flag and
        /// wakes the plugin thread.
        /// </summary>
        private void OnDataGenerationTimerCallback(object state)
        {
            try
            {
                lock (SyncObject)
                {
                    _triggerDataGeneration = true;
                }

                // Waking the base plugin thread makes OnPluginProcess run promptly instead of
                // waiting out its normal sleep.
                WakeUpEvent?.Set();
            }
            catch (Exception e)
            {
                Log?.Error("OnDataGenerationTimerCallback: Failed to check for data generation: " + e.Message);
                Log?.Trace("OnDataGenerationTimerCallback: Stack Trace: " + e.StackTrace);
            }
        }

        /// <summary>
        /// Configure the dependency check timer to trigger the dependency check plugin at the server specified interval
        /// </summary>
        /// <param name="intervalInMs">Interval in milliseconds to set the timer to</param>
        private void StartDepCheckTimer(uint intervalInMs)
        {
            // Any existing timer is stopped first so that only one dependency checker runs at a
            // time.
            StopDepCheckTimer();

            if (_checkDepTimerStopEvent != null)
            {
                _checkDepTimerStopEvent.Dispose();
            }
            
            // A fresh, unsignalled stop event is created for the new timer.
            _checkDepTimerStopEvent = new ManualResetEvent(false);

            // Due time 0 and period Infinite run the first check at once. Each callback then
            // schedules the next one-shot run, so checks never overlap. Example: intervalInMs
            // 300000 puts the next check five minutes after the previous one finished.
            _checkDepTimer = new Timer((object state) => {
                CheckDependencies();
                // WaitOne(0) polls the stop event without blocking; once StopDepCheckTimer has set
                // it, no further run is scheduled.
                if (!_checkDepTimerStopEvent.WaitOne(0))
                {
                    Log?.Trace($"Next dependency check will occur on/after {DateTime.Now.AddMilliseconds(intervalInMs)}.");
                    _checkDepTimer.Change(intervalInMs, Timeout.Infinite);
                }
            }, null, 0, Timeout.Infinite);
        }

        private void StopDepCheckTimer()
        {
            // With no timer there is nothing to stop, and the stop event is left as it is.
            if (_checkDepTimer == null)
            {
                return;
            }

            // The stop event is set before disposal so that a callback already running does not
            // reschedule the timer.
            _checkDepTimerStopEvent.Set();
            using (ManualResetEvent waitHandle = new ManualResetEvent(false))
            {
                // Dispose(WaitHandle) signals the handle once pending callbacks complete; the wait
                // is capped at one second, after which stopping continues anyway.
                _checkDepTimer.Dispose(waitHandle);
                waitHandle.WaitOne(1000);
            }
            _checkDepTimer = null;

            if (_checkDepTimerStopEvent != null)
            {
                _checkDepTimerStopEvent.Dispose();
            }

            _checkDepTimerStopEvent = null;
        }

        private void CheckDependencies()
        {
            Log?.Debug($"{nameof(CheckDependencies)} (begin)");

            // Defaults to unavailable, so any exception while querying the service counts as
            // unavailable.
            bool currentState = false;

            try
            {
                // Only the status string is examined; ToLower makes the comparison with "running"
                // case-insensitive.
                string strDpsSvcStatus = SystemInfo.GetServiceStatus("DPS");
                Log?.Info($"{nameof(CheckDependencies)} DPS service status: " + strDpsSvcStatus);

                if (strDpsSvcStatus.ToLower() == "running")
                {
                    currentState = true;
                }
            }
            catch(OperationCanceledException oce) when (oce.CancellationToken == _tokenSource.Token)
            {
                return; //canceled operation for processing policy, skipping operation
            }
            catch (Exception e)
            {
                Log?.Error($"{nameof(CheckDependencies)}: Exception occurred during E3 generation examination: " + e.Message);
                Log?.Trace($"{nameof(CheckDependencies)}: Stack Trace: " + e.StackTrace);
            }

            // A notification carrying the old and new values is sent only on a change, and the
            // stored value is updated after it is sent.
            if (currentState != _energyDataDeps.EnergyData)
            {
                InventoryNotification notification = new InventoryNotification
                {
                    type = Common.DataModels.InventoryNotificationType.providerStateChange,
                    NotificationPayload = new ChangedInfo("Energy Data", _energyDataDeps.EnergyData, currentState)
                };

                _notifier?.NotifyInventoryPlugin(notification);

                _energyDataDeps.EnergyData = currentState;
            }

            if (_energyDataDeps.EnergyData)
            {
                Log?.Trace($"{nameof(CheckDependencies)}: Energy data is available");
            }
            else
            {
                Log?.Warning($"{nameof(CheckDependencies)}: Energy data is unavailable");
            }

            // WMI availability follows the same compare, notify and store pattern as the
            // energy-data check above.
            Common.Utilities.WMI wmi = new Common.Utilities.WMI(() => Log);
            currentState = wmi.IsAvailable();

            if (currentState != _energyDataDeps.WMI)
            {
                InventoryNotification notification = new InventoryNotification
                {
                    type = Common.DataModels.InventoryNotificationType.providerStateChange,
                    NotificationPayload = new ChangedInfo("WMI", _energyDataDeps.WMI, currentState)
                };

                _notifier?.NotifyInventoryPlugin(notification);

                _energyDataDeps.WMI = currentState;
            }

            if (_energyDataDeps.WMI)
            {
                Log?.Trace($"{nameof(CheckDependencies)}: WMI is available");
            }
            else
            {
                Log?.Warning($"{nameof(CheckDependencies)}: WMI is unavailable");
            }

            Log?.Debug($"{nameof(CheckDependencies)} (end)");
        }

        /// <summary>
        /// Set the state of the manager and make the corresponding log
        /// </summary>
        /// <param name="state">the new state of the manager</param>
        private void SetManagerState(ManagerState state)
        {
            lock (_syncObject)
            {
                // Setting the current state again does nothing: no log line and no agent
                // notification.
                if (_managerState == state)
                {
                    return;
                }

                switch (state)
                {
                    case ManagerState.Active:
                        Log?.Info(Torritix.Genoa.Agent.Plugin.Common.Resources.Resources.logMsgManagerStateActive);
                        break;
                    case ManagerState.Starting:
                        Log?.Info(Torritix.Genoa.Agent.Plugin.Common.Resources.Resources.logMsgManagerStateStarting);
                        break;
                    case ManagerState.Stopped:
                        Log?.Info(Torritix.Genoa.Agent.Plugin.Common.Resources.Resources.logMsgManagerStateStopped);
                        break;
                    case ManagerState.NoAgentDataHandlerPlugin:
                        Log?.Info(Torritix.Genoa.Agent.Plugin.Common.Resources.Resources.logMsgNoAgentDataHandlerPlugin);
                        break;
                    case ManagerState.NoPolicy:
                        Log?.Info(Torritix.Genoa.Agent.Plugin.Common.Resources.Resources.logMsgManagerStateNoPolicy);
                        break;
                    case ManagerState.Disabled:
                        Log?.Info(Torritix.Genoa.Agent.Plugin.Common.Resources.Resources.logMsgManagerStateDisabled);
                        break;
                }

                // The state is stored and the agent is notified while the lock is still held, so
                // readers such as GetAgentPluginInfo see the new state afterwards.
                _managerState = state;
                
                Agent.NotifyPluginStateChanged();
            }
        }

        /// <summary>
        /// Convert current manager state to string
        /// </summary>
        /// <param name="state">manager state</param>
        /// <returns>string of enum ManagerState</returns>
        private static string GetManagerStateString(ManagerState state)
        {
            // Maps each state to its display resource; NoRestManagerPlugin has no case and falls
            // to the Unknown string.
            switch (state)
            {
                case ManagerState.Active:
                    return Torritix.Genoa.Agent.Plugin.Common.Resources.Resources.ManagerStateActive;
                case ManagerState.Stopped:
                    return Torritix.Genoa.Agent.Plugin.Common.Resources.Resources.ManagerStateStopped;
                case ManagerState.Starting:
                    return Torritix.Genoa.Agent.Plugin.Common.Resources.Resources.ManagerStateStarting;
                case ManagerState.NoAgentDataHandlerPlugin:
                    return Torritix.Genoa.Agent.Plugin.Common.Resources.Resources.logMsgNoAgentDataHandlerPlugin;
                case ManagerState.NoPolicy:
                    return Torritix.Genoa.Agent.Plugin.Common.Resources.Resources.ManagerStateNoPolicy;
                case ManagerState.Disabled:
                    return Torritix.Genoa.Agent.Plugin.Common.Resources.Resources.ManagerStateDisabled;
                default:
                    return Torritix.Genoa.Agent.Plugin.Common.Resources.Resources.ManagerStateUnknown;
            }
        }

        /// <summary>
        /// Process the energy data plugin policy string and validate the input policy
        /// </summary>
        /// <param name="newPluginPolicy">the new policy JSON</param>
        /// <param name="forceApplyPolicies"></param>
        private void ProcessPolicy(PluginPolicy newPluginPolicy, bool forceApplyPolicies)
        {
            Log?.Debug("ProcessPluginPolicy - Begin");

            try
            {
                Log?.Info($"{nameof(ProcessPolicy)} - Processing policy PolicyVersion: {newPluginPolicy.PolicyVersion}, PolicyIteration: {newPluginPolicy.PolicyIteration}");

                long currentIteration = 0;

                lock (_syncObject)
                {
                    // The last applied policy iteration is read from the cached plugin data.
                    currentIteration = energyDataMgrDataUtility.ReadPluginData(managerData => managerData.PolicyIteration);
                }

                // A policy is applied if its iteration is newer, if no policy has been applied
                // yet, or if forced. Example: stored 7, incoming 7, state Active and not forced
                // means skipped; incoming 8 means applied.
                if ((newPluginPolicy.PolicyIteration > currentIteration || _managerState == ManagerState.NoPolicy) || forceApplyPolicies)
                {
                    if (string.IsNullOrWhiteSpace(newPluginPolicy.Policy))
                    {
                        Log?.Error("ProcessPluginPolicy - Policy is null or empty unable to process");
                    }
                    else
                    {
                        Log?.Info($"{nameof(ProcessPolicy)} - Processing policy: " + newPluginPolicy.Policy);

                        // A null result means the policy failed validation or migration, and
                        // processing stops here before any state, queue or timer change.
                        _energyDataPolicy = EnergyDataPolicyManagement.GetInstance(Log).ValidateAndMigrate(newPluginPolicy);

                        if(_energyDataPolicy == null)
                        {
                            Log?.Error("ProcessPluginPolicy - Failed to validate/migrate policy, dropping policy.");
                            return;
                        }

                        bool policyEnabled;

                        lock (_syncObject)
                        {
                            // The iteration is saved to the secure cache before the state switch,
                            // so a later policy with the same iteration is skipped unless the
                            // state is NoPolicy or apply is forced.
                            energyDataMgrDataUtility.UpdatePluginData(cache => cache.PolicyIteration = newPluginPolicy.PolicyIteration);
                            energyDataMgrDataUtility.SecureSavePluginCache();
                            SetManagerState(_energyDataPolicy.Enabled  ? ManagerState.Active: ManagerState.Disabled);
                            policyEnabled = _energyDataPolicy.Enabled;
                        }

                        // The queue is restarted with the new queue policy each time a policy is
                        // applied, even when the policy is disabled, in which case it stays
                        // stopped.
                        ConfigureAndStartGenoaQueue();

                        if(policyEnabled && _isE3DataAvailableOnDevice)
                        {
                            // cancellation point before starting to process policy actions that can be interrupted
                            _tokenSource.Token.ThrowIfCancellationRequested();

                            bool bQueryHighWaterMark = false;

                            // DateTime.MinValue means no generation has been recorded, so the mark
                            // is seeded from the last captured record time.
                            if (energyDataMgrDataUtility.ReadPluginData(cache => cache.HighWaterMark) == DateTime.MinValue)
                            {
                                bQueryHighWaterMark = true;
                                Log?.Info($"{nameof(ProcessPolicy)} - Need to query for the last energy record time");
                            }
                            else
                            {
                                Log?.Info
                                (
                                    $"{nameof(ProcessPolicy)} - " +
                                    $"LastestUploadedRecordTime: {energyDataMgrDataUtility.ReadPluginData(cache => cache.LastestUploadedRecordTime)} UTC {$"(local time {energyDataMgrDataUtility.ReadPluginData(cache => cache.LastestUploadedRecordTime).ToLocalTime()}), "}" +
                                    $"LastCapturedRecordTime: {energyDataMgrDataUtility.ReadPluginData(cache => cache.LastCapturedRecordTime)} UTC {$"(local time: {energyDataMgrDataUtility.ReadPluginData(cache => cache.LastCapturedRecordTime).ToLocalTime()})"}" +
                                    $"HighWaterMark: {energyDataMgrDataUtility.ReadPluginData(cache => cache.HighWaterMark)} UTC{$"(local time: {energyDataMgrDataUtility.ReadPluginData(cache => cache.HighWaterMark).ToLocalTime()})"}"
                                );
                            }

                            // After seeding, the new mark is logged so the first schedule computed
                            // by OnPluginProcess can be traced.
                            if (bQueryHighWaterMark)
                            {
                                QueryHighWaterMark();
                                Log?.Info($"HighWaterMark is : {energyDataMgrDataUtility.ReadPluginData(cache => cache.HighWaterMark)} UTC");
                            }

                            //restart timers
                            WakeUpEvent?.Set();

                            if (_dataGenerationTimer != null)
                            {
                                _dataGenerationTimer?.Dispose();
                                _dataGenerationTimer = null;
                            }
                            
                            // SecondsPerDepCheck is converted to milliseconds, for example 600
                            // seconds gives 600000 ms, and the timer runs its first check at once.
                            StartDepCheckTimer((uint)_energyDataPolicy.SecondsPerDepCheck * 1000);
                        }
                        else
                        {
                            if(!policyEnabled)
                            {
                                Log?.Trace($"{nameof(ProcessPolicy)} - Policy disabled , killing dependency check timer.");
                            }
                            else
                            {
                                Log?.Trace($"E3data is not available, killing dependency check timer.");
                            }

                            // For a disabled policy or an unsupported chassis, the dependency
                            // timer is stopped so no further provider checks or notifications
                            // happen.
                            StopDepCheckTimer();
                            ThreadSleepTime = -1;
                        }

                        // A policyReceived notification carrying the raw policy is sent for every
                        // policy that passes validation, whether it is enabled or not.
                        InventoryNotification notification = new InventoryNotification
                        {
                            type = Common.DataModels.InventoryNotificationType.policyReceived,
                            NotificationPayload = newPluginPolicy
                        };

                        _notifier?.NotifyInventoryPlugin(notification);
                    }
                }
                else
                {
                    Log?.Info($"{nameof(ProcessPolicy)} - Skipping policy process");
                }
            }
            catch(OperationCanceledException oce) when (oce.CancellationToken == _tokenSource.Token)
            {
                Log?.Debug($"Canceled processing of energy data policy ...");
                // Cancellation is rethrown to the task in OnSetPolicies; every other exception is
                // logged and swallowed here.
                throw;
            }
            catch (Exception e)
            {
                Log?.Error("ProcessPluginPolicy - Error {0}", e.Message);
                Log?.Trace(e.StackTrace);
            }

            Log?.Debug("ProcessPluginPolicy - End");
        }

        /// <summary>
        /// Generate energy data and queue the resulting files for upload
        /// </summary>
        private void GenerateEnergyData(CancellationToken cancellationToken)
        {
            Log?.Debug($"{nameof(GenerateEnergyData)} - Start");
            try
            {
                // The console process runner lives only for this run and is disposed when the
                // using block ends, including on cancellation.
                using (IRunConsoleProcess runConsoleProcess = new Common.Utilities.RunConsoleProcess(() => Log))
                {
                    // cancellation point before do any work
                    cancellationToken.ThrowIfCancellationRequested();

                    // Construct the energy data record generator
                    var energyDataGenerator =
                        new EnergyDataGenerator(() => Log, runConsoleProcess, _pluginDataFolderPath, cancellationToken);

                    // The name uses local time in yyyyMMddTHHmmss form with a fixed E3- prefix and
                    // a .csv extension.
                    var fileName = "E3-" + DateTime.Now.ToString("yyyyMMddTHHmmss") + ".csv";

                    // Generate E3 data to the manager
                    var e3FileGenerated =
                        energyDataGenerator.GenerateE3EnergyData(energyDataMgrDataUtility.ReadPluginData(cache => cache.LastCapturedRecordTime), fileName);

                    // With no file generated nothing is queued and HighWaterMark is left
                    // unchanged, but the finally block still re-arms the timer.
                    if (e3FileGenerated != null)
                    {
                        // The generated file is split into pieces by MaxUploadFileSize, the same
                        // policy value the aggregate callback treats as megabytes.
                        List<E3DataFile> e3FilesList = e3FileGenerated.GetSplitE3DataFiles(_energyDataPolicy.MaxUploadFileSize);

                        energyDataMgrDataUtility.UpdatePluginData(managerData =>
                        {
                            lock (_syncObject)
                            {
                                foreach (var e3DataFile in e3FilesList)
                                {
                                    RawDataList.Enqueue(
                                        new GenoaRecord()
                                        {
                                            Guid = Guid.NewGuid(),
                                            CreatedTimeStamp = DateTime.Now,
                                            Payload = e3DataFile
                                        },
                                        false
                                    );
                                }
                            }

                            // HighWaterMark records this run's time and drives the next
                            // OnPluginProcess schedule; LastCapturedRecordTime only ever moves
                            // forward.
                            managerData.HighWaterMark = DateTime.UtcNow;
                            if (managerData.LastCapturedRecordTime < e3FileGenerated.LatestRecordTime)
                            {
                                managerData.LastCapturedRecordTime = e3FileGenerated.LatestRecordTime;
                            }

                            // The cache is saved within the same update, so the queued files and
                            // the new marks are persisted together.
                            energyDataMgrDataUtility.SecureSavePluginCache();
                        });
                    }
                }
            }
            catch(OperationCanceledException oce) when (oce.CancellationToken == cancellationToken)
            {
                // Rethrown so that the task in OnPluginProcess logs it as a cancellation rather
                // than an error.
                Log?.Error("GenerateEnergyData operation canceled");
                throw;
            }
            catch (Exception e)
            {
                Log?.Error($"Failure while add energy data entry");
                Log?.Error(e.ToString());
            }
            finally
            {
                // set up the next trigger
                TimeSpan delta = new TimeSpan(0, 0, _energyDataPolicy.DataGenerateIntervalSeconds);
                // The finally block runs on success, failure and cancellation and re-arms the
                // timer with the full interval; for example, 3600 seconds schedules the next
                // trigger an hour later.
                var nextInterval = DateTime.UtcNow.Add(delta);
                Log?.Info($"{nameof(GenerateEnergyData)}: Last Generated Time: {energyDataMgrDataUtility.ReadPluginData(managerData => managerData.HighWaterMark)}. "
                        + $"Next run on/after {nextInterval} UTC (local time: {nextInterval.ToLocalTime()})");

                ResetDataGenerateTimer(delta);
            }

            Log?.Debug($"{nameof(GenerateEnergyData)} - End");
        }

        /// <summary>
        /// Configures and starts the genoa queue stopping it prior to start if needed.
        /// </summary>
        private void ConfigureAndStartGenoaQueue()
        {
            // The queue thread is always stopped first so that callbacks and queue policy are
            // replaced. It is restarted only for an enabled policy on a supported chassis.
            RawDataList.StopThread(false);

            if (_energyDataPolicy.Enabled && _isE3DataAvailableOnDevice)
            {
                TrimDataCallback trimDataCallback = new TrimDataCallback(EnergyDataQueueTrimDataCallback);
                GeneratePayloadCallback generatePayloadCallback = new GeneratePayloadCallback(EnergyDataQueueAggregateCallback);
                HandlePayloadCallback handlePayloadCallback = new HandlePayloadCallback(EnergyDataQueueHandlePayloadCallback);

                RawDataList.StartThread(
                    _energyDataPolicy.EnergyDataQueuePolicy,
                    trimDataCallback,
                    generatePayloadCallback,
                    handlePayloadCallback
                );
            }
        }
        #endregion Policy

        #region Genoa Queue callbacks

        /// <summary>
        /// Trims json data
        /// </summary>
        /// <param name="rawDataList">Raw data list</param>
        /// <param name="queueSize">Queue size</param>
        /// <returns>True on success; otherwise false</returns>
        private bool EnergyDataQueueTrimDataCallback(List<GenoaRecord> rawDataList, Watermark queueSize)
        {
            // Sorting based on timestamp descending
            rawDataList.Sort((x, y) => y.CreatedTimeStamp.CompareTo(x.CreatedTimeStamp));
            // Records are sorted newest first and the newest LowWatermark are kept. Example: 10
            // records and LowWatermark 6 means the 4 oldest are removed and disposed. GetRange and
            // RemoveRange need LowWatermark to be no larger than Count.
            var result = rawDataList.GetRange(queueSize.LowWatermark, (rawDataList.Count - queueSize.LowWatermark));
            rawDataList.RemoveRange(queueSize.LowWatermark, (rawDataList.Count - queueSize.LowWatermark));
            // Removed records are disposed before the list is cleared so their resources are
            // released.
            result.ForEach(r => r?.Dispose());
            result.Clear();

            //Release any extra memory if we deleted older entries above
            rawDataList.TrimExcess();

            return true;
        }

        /// <summary>
        /// Uses genoa queue aggregation policy for aggregating messages.
        /// </summary>
        /// <param name="rawDataList">Raw data list</param>
        /// <param name="memoryThresholdInBytes">Threshold memory</param>
        /// <returns>Aggregated payload</returns>
        private GenoaAggregatedPayload EnergyDataQueueAggregateCallback(List<GenoaRecord> rawDataList, int memoryThresholdInBytes)
        {
            GenoaAggregatedPayload aggregatedPayload = new GenoaAggregatedPayload();

            // Sorting based on timestamp descending
            List<GenoaRecord> aggregatableRecords = new List<GenoaRecord>(rawDataList);
            // A copy is sorted so the caller's list keeps its order; newest records are considered
            // first.
            aggregatableRecords.Sort((x, y) => y.CreatedTimeStamp.CompareTo(x.CreatedTimeStamp));
            long totalBytesAppended = 0;
            // The limit comes from MaxUploadFileSize in megabytes, for example 10 gives 10485760
            // bytes, and is compared against each file's size on disk.
            List<object> payloadList = new List<object>();

            // Convert from MB to bytes such that we can compare to file size in bytes
            var maxUploadFileSizeBytes = _energyDataPolicy.MaxUploadFileSize * 1024 * 1024;

            // Include as many records as we can without going past the memory threshold
            foreach (var record in aggregatableRecords)
            {
                try
                {
                    E3DataFile file = E3DataFile.GetE3DataFile(record.Payload);

                    // Verify that the file exists
                    long fileSizeBytes = file.SizeInBytes;
                    // A missing file throws into the catch below, which marks the record as bad
                    // instead of adding it to the batch.
                    if (!File.Exists(file.StorageObjectName))
                    {
                        throw new Exception("Missing E3 data File " + file.StorageObjectName);  // go to catch below
                    }

                    // but if we have any in the batch, then break here and not exceed max size
                    if (fileSizeBytes + totalBytesAppended <= maxUploadFileSizeBytes || !aggregatedPayload.AggregatedRecords.Any())
                    {
                        // Reached when the file fits within the limit, or when the batch is empty,
                        // so a single oversized file is still sent alone. Example with a 10 MB
                        // limit: after 4 MB and 5 MB, a 3 MB file would make 12 MB and stops the
                        // batch.
                        aggregatedPayload.AggregatedRecords.Add(record);
                        payloadList.Add(record.Payload);
                        totalBytesAppended += fileSizeBytes;
                    }
                    else
                    {
                        Log?.Trace($"Hit memory threshold at {totalBytesAppended}. Attempted to append {fileSizeBytes}. " +
                            $"MaxUploadFileSize(MB): {_energyDataPolicy.MaxUploadFileSize}");
                        // The batch stops at the first file that does not fit; older records stay
                        // queued for a later batch even if they are smaller.
                        break;
                    }
                }
                catch (Exception e)
                {
                    Log?.Error($"{nameof(EnergyDataQueueAggregateCallback)} {record.Guid}: Has corrupted data, dropping record. Exception: {e.Message}");
                    Log?.Trace($"{nameof(EnergyDataQueueAggregateCallback)} {record.Guid}: Stack Trace {e.StackTrace}");
                    // Bad records are collected separately so they are excluded from the upload.
                    aggregatedPayload.BadRecords.Add(record);
                }
            }

            // Release the original object and all its memory
            aggregatableRecords.Clear();
            aggregatableRecords.TrimExcess();

            // The payload is the list of record payloads; the handle callback casts it back to
            // List<object>.
            aggregatedPayload.Payload = payloadList;
            return aggregatedPayload;
        }

        /// <summary>
        /// This gets called from within CheckAndUploadPayloadToGenoaService
        /// </summary>
        /// <param name="aggregatedPayload"></param>
        private bool EnergyDataQueueHandlePayloadCallback(string api, GenoaAggregatedPayload aggregatedPayload)
        {
            Log?.Trace(aggregatedPayload.GenerateDescription("HandlePayloadCallback:"));

            // Unbox the list
            List<object> unboxed = (List<object>)aggregatedPayload.Payload;

            // Collect the files that can be read
            bool uploaded = false;            
            // The payload must be the List<object> built by the aggregate callback, since it is
            // cast directly above.
            List<string> filesToUpload = new List<string>();

            foreach (object payloadObject in unboxed)
            {
                E3DataFile file = null;

                try
                {
                    file = E3DataFile.GetE3DataFile(payloadObject);
                    // Unreadable entries or missing files are skipped and logged, and the
                    // remaining files are still uploaded.
                    if (file != null && File.Exists(file.StorageObjectName))
                    {
                        filesToUpload.Add(file.StorageObjectName);
                    }
                    else
                    {
                        Log?.Error($"{nameof(EnergyDataQueueHandlePayloadCallback)} null object or missing file: " + file?.StorageObjectName);
                    }
                }
                catch (Exception ex)
                {
                    Log?.Error($"{nameof(EnergyDataQueueHandlePayloadCallback)} exception: {ex.Message}, object/file name: {file?.StorageObjectName}");
                    Log?.Trace($"{nameof(EnergyDataQueueHandlePayloadCallback)}: Stack Trace: " + ex.StackTrace);
                    continue;
                }
            }

            // null body
            var result = _restProvider.ExecuteRequest(api, null, Method.POST, null, ref filesToUpload);

            // All readable files go out in one POST with a null body. Only HTTP 200 counts as
            // success; a null result or any other status returns false and keeps the files on
            // disk.
            if (result != null && result.StatusCode == HttpStatusCode.OK)
            {
                // Files are deleted only after a 200 response, so a failed upload leaves them for
                // a retry.
                uploaded = true;

                // Cleanup data file after upload success since we have no control over the response queue handler.
                filesToUpload.ForEach(x => File.Delete(x));
            }

            // unboxed is the same list object as the aggregated payload, so clearing it empties
            // that payload too.
            unboxed.Clear();
            filesToUpload.Clear();
            filesToUpload.TrimExcess();

            // On success, LastestUploadedRecordTime advances to the newest LatestRecordTime among
            // the uploaded records. It never moves backwards, and an empty selection gives
            // DateTime.MinValue and no change.
            if (uploaded)
            {
                // Update the timestamp of the lastest upload
                energyDataMgrDataUtility.UpdatePluginData(managerData =>
                {
                    // Find the most recent new record - this record will be the lastest one for the next batch window
                    var latestRecordUploaded = aggregatedPayload.AggregatedRecords
                                               .Select(r => E3DataFile.GetE3DataFile(r.Payload))
                                               .Where(x => x != null)
                                               .Select(x => x.LatestRecordTime)
                                               .OrderByDescending(x => x)
                                               .FirstOrDefault();

                    if (latestRecordUploaded > energyDataMgrDataUtility.ReadPluginData(cache => cache.LastestUploadedRecordTime))
                    {
                        energyDataMgrDataUtility.UpdatePluginData(cache => cache.LastestUploadedRecordTime = latestRecordUploaded);
                    }
                });

                energyDataMgrDataUtility.SecureSavePluginCache();

                // True tells the queue that the batch was delivered.
                return true;
            }
            
            return false;
        }

        #endregion Genoa Queue callbacks

        /// <summary>
        /// Set the high water mark when there is no plugin cache found
        /// The high water mark is set to the last captured record time
        /// </summary>
        /// <returns>return true if query succeed and false failed</returns>
        private bool QueryHighWaterMark()
        {
            try
            {
                // The mark is seeded from LastCapturedRecordTime; if that is still
                // DateTime.MinValue the mark stays there, and OnPluginProcess treats the interval
                // as already elapsed.
                energyDataMgrDataUtility.UpdatePluginData(managerData => managerData.HighWaterMark = managerData.LastCapturedRecordTime);
            }
            catch (Exception ex)
            {
                Log?.Error("QueryHighWaterMark: Failed to retrieve last event time. " + ex.Message);
                Log?.Trace("QueryHighWaterMark: Stack Trace: " + ex.StackTrace);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Notifies Agent service of a pending inventory change
        /// </summary>
        private void NotifyInventory()
        {
            // The notification carries a fresh plugin-info snapshot, so the current manager state
            // goes with every mainStateChange.
            AgentPluginInfo agentPluginInfo = GetAgentPluginInfo();
            InventoryNotification notification = new InventoryNotification
            {
                type = Common.DataModels.InventoryNotificationType.mainStateChange,
                NotificationPayload = agentPluginInfo
            };

            _notifier?.NotifyInventoryPlugin(notification);
        }

        /// <summary>
        /// States of the plugin
        /// </summary>
        public enum ManagerState
        {
            Stopped = 0,
            Starting = 1,
            Active = 2,
            NoAgentDataHandlerPlugin = 3,
            /// <summary>
            /// Neither SetManagerState nor GetManagerStateString has a case for this value, so
            /// setting it logs nothing and it is reported as Unknown.
            /// </summary>
            NoRestManagerPlugin = 4,
            NoPolicy = 5,
            Disabled = 6,
        }
    }
}
