// Stand-in for the simulator host's simulation core library: messages and kernel requests,
// settings, shared simulation data, the priority queue of commands and the simulation trace.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

using torneTec.Veos.Libraries.SimulationCore.Timers;
using torneTec.Veos.Libraries.VeosCore.MessageHandling;

namespace torneTec.Veos.Libraries.SimulationCore
{
  public static class LogHelper
  {
    /// <summary>
    /// Prints the message as one line, for example "Info: Simulation System (99.120.3) App1", and
    /// returns that line.
    /// </summary>
    public static string SubmitMessage(VeosBaseMessage message)
    {
      string parameters = string.Join(", ", message.Parameters.Select(parameter => Convert.ToString(parameter, CultureInfo.InvariantCulture)));
      string text = $"{message.Severity}: {message.ModuleName} ({message.MainModuleNumber}.{message.SubModuleNumber}.{message.MessageCode}) {parameters}";
      Console.WriteLine(text);
      return text;
    }

    public static void Log(string moduleName, Exception exception, string context)
    {
      Console.WriteLine($"{moduleName}: {context}: {exception.Message}");
    }
  }

  /// <summary>
  /// Forwards a module's requests to the simulation kernel: here it prints and counts them.
  /// </summary>
  public sealed class KernelDataForwarder
  {
    private int terminationRequests;
    private int shutdownRequests;

    public static KernelDataForwarder Instance { get; } = new();

    public int TerminationRequests => terminationRequests;

    public int ShutdownRequests => shutdownRequests;

    public void TerminateSimulation(string moduleName)
    {
      Interlocked.Increment(ref terminationRequests);
      Console.WriteLine($"{moduleName} requests the simulation to terminate.");
    }

    public void RequestSimulatorShutdown(string moduleName, Exception exception, string context)
    {
      Interlocked.Increment(ref shutdownRequests);
      Console.WriteLine($"{moduleName} requests the simulator to shut down after {context}: {exception.Message}");
    }
  }
}

namespace torneTec.Veos.Libraries.SimulationCore.Config
{
  public static class LocalSettings
  {
    public static TimeSpan NotRespondingDetectorInterval { get; set; } = TimeSpan.FromSeconds(1);

    public static TimeSpan NotRespondingBarrier { get; set; } = TimeSpan.FromSeconds(10);

    public static TimeSpan ProcessStartTimeout { get; set; } = TimeSpan.FromSeconds(30);

    public static TimeSpan ProcessStopTimeout { get; set; } = TimeSpan.FromSeconds(5);

    public static bool IsAnimationServiceEnabled { get; set; } = true;

    public static bool IsBusAccessManagerEnabled { get; set; } = true;

    public static bool IsDaqManagerEnabled { get; set; } = true;

    public static bool IsInternalBypassingEnabled { get; set; } = true;

    public static bool IsModelAccessEnabled { get; set; } = true;

    public static bool IsRealTimeTestingEnabled { get; set; } = true;

    public static bool IsXcpEnabled { get; set; } = true;
  }

  public static class GlobalSettings
  {
    public static bool IsRemoteAccessEnabled { get; set; }
  }

  public static class GeneralSettings
  {
    public static string UserName { get; set; } = Environment.UserName;

    public static string LogFileDirectoryPath { get; set; } = Path.GetTempPath();
  }

  public sealed class LoggingSettings
  {
    public bool IsSimulationLoggingEnabled { get; set; }

    public bool IsEventTracingEnabled { get; set; }

    public bool IsBusLoggingEnabled { get; set; }

    public bool IsXcpLoggingEnabled { get; set; }
  }
}

namespace torneTec.Veos.Libraries.SimulationCore.Memory
{
  /// <summary>
  /// Data that the simulator shares with the units' host programs: the tick counter and the
  /// simulation time slots, of which slot 0 holds the global time.
  /// </summary>
  public sealed class GlobalSimulationData
  {
    private int allocatedSimulationTimes = 1;

    public long SimulationTickCounter { get; set; }

    public void Reset()
    {
      SimulationTickCounter = 0;
      allocatedSimulationTimes = 1;
    }

    public SharedSimulationTimeAccessor AllocateSharedSimulationTime()
    {
      return new SharedSimulationTimeAccessor(Interlocked.Increment(ref allocatedSimulationTimes) - 1);
    }
  }

  /// <summary>
  /// One shared simulation time slot, written here and read by a unit's host program.
  /// </summary>
  public sealed class SharedSimulationTimeAccessor
  {
    public const int GlobalSimulationTimeIndex = 0;

    private long nanoseconds;

    public SharedSimulationTimeAccessor(int simulationTimeIndex)
    {
      SimulationTimeIndex = simulationTimeIndex;
    }

    public int SimulationTimeIndex { get; }

    public void Update(SimulationTime simulationTime)
    {
      Volatile.Write(ref nanoseconds, simulationTime.TotalNanoseconds);
    }
  }
}

namespace torneTec.Veos.Libraries.SimulationCore.SimCommands
{
  public enum SimCommandKind
  {
    Standard
  }

  public readonly record struct SimCommandPriority(SimulationTime TriggerTime, SimCommandKind Kind);

  /// <summary>
  /// A command that the host triggers at its time.
  /// </summary>
  public abstract class SimCommand
  {
    protected SimCommand(SimulationTime triggerTime, SimCommandKind kind)
    {
      Priority = new SimCommandPriority(triggerTime, kind);
    }

    public SimCommandPriority Priority { get; }

    public abstract void Trigger();
  }

  /// <summary>
  /// The host's commands in order of their trigger times.
  /// </summary>
  public sealed class SimPriorityQueue
  {
    private readonly PriorityQueue<SimCommand, SimulationTime> commands = new();

    public void Enqueue(SimCommand command)
    {
      lock (commands)
      {
        commands.Enqueue(command, command.Priority.TriggerTime);
      }
    }

    /// <summary>
    /// Takes the earliest command when it is due at or before the given time.
    /// </summary>
    public bool TryDequeue(SimulationTime latestTriggerTime, out SimCommand command)
    {
      lock (commands)
      {
        if (commands.TryPeek(out command, out SimulationTime triggerTime) && triggerTime <= latestTriggerTime)
        {
          return commands.Remove(command, out _, out _);
        }

        command = null;
        return false;
      }
    }
  }
}

namespace torneTec.Veos.Libraries.SimulationCore.SimTrace
{
  public enum Categories
  {
    Load,
    SimulationProcessing,
    Fcu
  }

  /// <summary>
  /// The simulation trace server; this stand-in only keeps whether tracing is on.
  /// </summary>
  public static class SimTraceContext
  {
    public static bool IsActive { get; private set; }

    public static void ResetServer(bool isEventTracingEnabled)
    {
      IsActive = isEventTracingEnabled;
    }

    public static void AddProcess(int applicationId)
    {
    }

    public static void StartServer()
    {
    }

    public static void StepFinished()
    {
    }

    public static void SimulationFinished()
    {
    }

    public static void StopServer()
    {
    }
  }

  /// <summary>
  /// Traces the duration of a scope; this stand-in traces nothing.
  /// </summary>
  public sealed class ScopedDurationTrace : IDisposable
  {
    public ScopedDurationTrace(Categories category, string name)
    {
    }

    public ScopedDurationTrace(Categories category, string name, SimulationTime simulationTime)
    {
    }

    public void Dispose()
    {
    }
  }
}
