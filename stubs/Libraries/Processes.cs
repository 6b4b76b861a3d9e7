// Stand-in for the simulator host's process library: the host processes of the units. The
// units' host programs are not here; a real process that waits until it is stopped takes the
// place of each, so that a host process can start, exit and be stopped.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

using torneTec.Veos.Libraries.VeosCore.FileSystem;
using torneTec.Veos.Libraries.VeosCore.Logging;

namespace torneTec.Veos.Libraries.SimulationCore.Processes;

public enum CrashBehavior
{
  IndicateFailure,
  ShutdownAll,
  ReportAsError
}

public static class ProcessUtilities
{
  public static class VpuHost
  {
    public const string ProcessNameToStart = "VpuHost";
  }

  public static class VmHost
  {
    public const string ProcessNameToStart = "VmHost";
  }

  public static class SimulatorExtensionHost
  {
    public const string ProcessNameToStart = "SimulatorExtensionHost";
  }
}

public static class SimulatorExtensionHelper
{
  /// <summary>
  /// The binary of the installed simulator extension of the given type.
  /// </summary>
  public static string GetBinaryFilePath(string moduleName, string identifier)
  {
    return Path.Combine(AppContext.BaseDirectory, "SimulatorExtensions", identifier, identifier + ".so");
  }
}

public interface ISimulatorProcess : IDisposable
{
  /// <summary>
  /// Raised when the process ends.
  /// </summary>
  event EventHandler Exited;

  IntPtr Handle { get; }

  int ProcessId { get; }

  void BeginStart();

  void EndStart(TimeSpan timeout, CancellationToken token);

  void BeginStop();

  void EndStop(TimeSpan timeout);

  string GetEnvironmentVariable(string name);

  void SetEnvironmentVariable(string name, string value);
}

/// <summary>
/// Ties host processes to the simulator's lifetime (a job object on Windows).
/// </summary>
public interface IProcessJob : IDisposable
{
  void AddProcess(string moduleName, IntPtr processHandle);
}

public sealed class SimulatorProcessFactory
{
  public static SimulatorProcessFactory Instance { get; } = new();

  public IProcessJob CreateJob() => new ProcessJob();

  public ISimulatorProcess CreateHostProcess(string moduleName, IDirectoryAccess directory, string programName,
                                             string identifier, CrashBehavior crashBehavior, LogFile logFile)
  {
    return new SimulatorProcess(moduleName, programName, identifier, crashBehavior, logFile);
  }

  private sealed class ProcessJob : IProcessJob
  {
    public void AddProcess(string moduleName, IntPtr processHandle)
    {
    }

    public void Dispose()
    {
    }
  }

  /// <summary>
  /// A shell that waits for as long as the simulator's process lives, in place of the host program.
  /// </summary>
  private sealed class SimulatorProcess : ISimulatorProcess
  {
    private readonly Process process = new() { EnableRaisingEvents = true };
    private readonly string moduleName;
    private readonly string description;
    private readonly LogFile logFile;
    private bool isStarted;

    public SimulatorProcess(string moduleName, string programName, string identifier, CrashBehavior crashBehavior, LogFile logFile)
    {
      this.moduleName = moduleName;
      this.description = $"{programName} {identifier}";
      this.logFile = logFile;

      process.StartInfo = new ProcessStartInfo("sh") { UseShellExecute = false };
      process.StartInfo.ArgumentList.Add("-c");
      process.StartInfo.ArgumentList.Add($"while kill -0 {Environment.ProcessId} 2>/dev/null; do sleep 1; done");
      process.Exited += (sender, e) =>
      {
        logFile.Trace(moduleName, $"{description} exited ({crashBehavior}).");
        Exited?.Invoke(this, EventArgs.Empty);
      };
    }

    public event EventHandler Exited;

    public IntPtr Handle => process.Handle;

    public int ProcessId => process.Id;

    public void BeginStart()
    {
      process.Start();
      isStarted = true;
      logFile.Trace(moduleName, $"{description} started as process {process.Id}.");
    }

    public void EndStart(TimeSpan timeout, CancellationToken token)
    {
      token.ThrowIfCancellationRequested();
      if (process.HasExited)
      {
        throw new InvalidOperationException($"{description} exited while starting.");
      }
    }

    public void BeginStop()
    {
      if (isStarted && !process.HasExited)
      {
        process.Kill();
      }
    }

    public void EndStop(TimeSpan timeout)
    {
      if (isStarted)
      {
        process.WaitForExit(timeout);
      }
    }

    public string GetEnvironmentVariable(string name)
    {
      return process.StartInfo.Environment.TryGetValue(name, out string value) ? value : null;
    }

    public void SetEnvironmentVariable(string name, string value)
    {
      process.StartInfo.Environment[name] = value;
    }

    public void Dispose()
    {
      process.Dispose();
    }
  }
}
