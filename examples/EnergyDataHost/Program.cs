// The host's part of the agent, for running the Energy Data plugin under the stand-in agent:
// EnergyDataHost <data folder> <policy file> [policy iteration]
// Lines "suspend" and "resume" on standard input raise the power broadcast event; Ctrl+C or SIGTERM stops.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.EnergyData;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: EnergyDataHost <data folder> <policy file> [policy iteration]");
    return 2;
}

StandInAgent agent = new(args[0]);
EnergyDataPlugin plugin = new(agent);
plugin.Start();

PluginPolicy policy = new()
{
    PolicyVersion = "1",
    PolicyIteration = args.Length > 2 ? long.Parse(args[2]) : 1,
    Policy = File.ReadAllText(args[1])
};
Console.WriteLine(plugin.IsValid(policy) ? $"Policy {args[1]} is valid" : $"Policy {args[1]} is not valid");
plugin.OnSetPolicies(policy, false);

using ManualResetEventSlim stopping = new();
using PosixSignalRegistration sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; stopping.Set(); });
using PosixSignalRegistration sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stopping.Set(); });

_ = Task.Run(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        PowerBroadcastStatusChange? status = line.Trim() switch
        {
            "suspend" => PowerBroadcastStatusChange.PowerBroadcastStatusChange_Suspend,
            "resume" => PowerBroadcastStatusChange.PowerBroadcastStatusChange_ResumeSuspend,
            _ => null
        };
        if (status != null)
        {
            agent.RaiseEvent("{0C8444C4-22DF-4C24-86DE-0198B828DEEF}", new PowerBroadcastEventArgs { Status = status.Value });
        }
    }
});

stopping.Wait();
agent.State = AgentState.Stopping;
plugin.Stop();
return 0;
