// Stand-in for the Genoa plugin common library's utilities (Torritix.Genoa.Agent.Plugin.Common.Utilities):
// console processes, hashing, gzip and inventory notifications.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;

namespace Torritix.Genoa.Agent.Plugin.Common.Interfaces
{
    public interface IRunConsoleProcess : IDisposable
    {
        Task<RunConsoleProcessResult> RunCommand(string fileName, string arguments, CancellationToken cancellationToken);
    }

    public sealed class RunConsoleProcessResult
    {
        public int ExitCode { get; set; }

        /// <summary>When the process ended, in UTC.</summary>
        public DateTime ProcessEndTime { get; set; }
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.Utilities
{
    /// <summary>
    /// Runs a program, found on PATH, to its end.
    /// </summary>
    public sealed class RunConsoleProcess(Func<ILog> logCtx) : IRunConsoleProcess
    {
        private Process _process;

        public async Task<RunConsoleProcessResult> RunCommand(string fileName, string arguments, CancellationToken cancellationToken)
        {
            logCtx()?.Trace($"Running {fileName} {arguments}");
            _process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false });
            await _process.WaitForExitAsync(cancellationToken);
            return new RunConsoleProcessResult { ExitCode = _process.ExitCode, ProcessEndTime = _process.ExitTime.ToUniversalTime() };
        }

        public void Dispose()
        {
            _process?.Dispose();
        }
    }

    public static class HashUtility
    {
        /// <summary>The SHA-256 of the text's UTF-8 bytes, in hex.</summary>
        public static string SHA256_Hash(ref string text)
        {
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        }
    }

    public static class GzipUtility
    {
        public static void CompressFile(string sourceFile, string destinationFile)
        {
            using FileStream source = File.OpenRead(sourceFile);
            using GZipStream destination = new(File.Create(destinationFile), CompressionLevel.Optimal);
            source.CopyTo(destination);
        }

        public static void DecompressFile(string sourceFile, string destinationFile)
        {
            using GZipStream source = new(File.OpenRead(sourceFile), CompressionMode.Decompress);
            using FileStream destination = File.Create(destinationFile);
            source.CopyTo(destination);
        }
    }

    /// <summary>
    /// Hands a plugin's inventory notifications to the agent.
    /// </summary>
    public sealed class InventoryNotifier(IAgent agent, AgentPluginInfo pluginInfo, string pluginGuid, Func<ILog> logCtx)
    {
        public void NotifyInventoryPlugin(InventoryNotification notification)
        {
            logCtx()?.Debug($"Inventory notification: {notification.type}");
            agent.NotifyInventory($"{pluginInfo.PluginName} {pluginGuid}", notification);
        }
    }
}
