using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

using torneTec.Veos.Components;
using torneTec.Veos.Components.ApplicationCoreServices;
using torneTec.Veos.Components.BusCommunication;
using torneTec.Veos.Components.PortCommunication;
using torneTec.Veos.Contracts.VeosKernel;
using torneTec.Veos.Libraries.DataModel;
using torneTec.Veos.Libraries.SimulationCore.Config;
using torneTec.Veos.Libraries.SimulationCore.Memory;
using torneTec.Veos.Libraries.SimulationCore.SimCommands;
using torneTec.Veos.Libraries.SimulationCore.Timers;

using Xunit;

// The component's ports and the host's settings are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace torneTec.Veos.Components.VpuManager.Tests;

/// <summary>
/// Plays the host for one simulation system: it sets the component's ports to the stand-ins
/// (with the scripted host access), starts the component and creates the system, and captures
/// what is printed.
/// </summary>
internal sealed class Harness : IDisposable
{
  /// <summary>
  /// Saved so that Dispose can put the previous Console output back.
  /// </summary>
  private readonly TextWriter console = Console.Out;
  private readonly StringWriter text = new();
  /// <summary>
  /// All Console writes go through this synchronized wrapper, and Messages reads text under a lock
  /// on the same wrapper.
  /// </summary>
  private readonly TextWriter output;
  /// <summary>
  /// Set only after PreLoad returns, so a failed PreLoad keeps Dispose from calling Unload.
  /// </summary>
  private bool isPreLoaded;
  private bool isUnloaded;

  /// <summary>
  /// configure runs after the defaults are set and before the component starts, so a test can
  /// override any setting. The reset is needed because the settings are static and would otherwise
  /// carry over from the previous test.
  /// </summary>
  public Harness(ExecutableApplicationModel application, Action configure = null)
  {
    output = TextWriter.Synchronized(text);
    Console.SetOut(output);
    // Polling at 10 ms with a 100 ms barrier, instead of the 1 s and 10 s defaults, makes
    // unresponsiveness show up quickly in tests.
    LocalSettings.NotRespondingDetectorInterval = TimeSpan.FromMilliseconds(10);
    LocalSettings.NotRespondingBarrier = TimeSpan.FromMilliseconds(100);
    LocalSettings.IsAnimationServiceEnabled = true;
    LocalSettings.IsBusAccessManagerEnabled = true;
    LocalSettings.IsDaqManagerEnabled = true;
    LocalSettings.IsInternalBypassingEnabled = true;
    LocalSettings.IsModelAccessEnabled = true;
    LocalSettings.IsRealTimeTestingEnabled = true;
    LocalSettings.IsXcpEnabled = true;
    configure?.Invoke();

    // Root, Bus, Host, Queue and Component are set by property initializers, which run before this
    // constructor body, so they are already available here.
    VpuManagerComponent.BusCommunication = Bus;
    VpuManagerComponent.CoreServices = new ApplicationCoreServicesComponent(Root);
    VpuManagerComponent.HostAccess = Host;
    VpuManagerComponent.PortCommunication = new PortCommunicationComponent();
    Component.Start();
    Simulation = Component.VpuManager.CreateSimulationSystem(application, new GlobalSimulationData(), Queue, new LoggingSettings());
  }

  /// <summary>
  /// A fresh directory under the temp path for each harness. The core services component is created
  /// on it, and Dispose deletes it recursively.
  /// </summary>
  public string Root { get; } = Path.Combine(Path.GetTempPath(), "vpu-tests-" + Guid.NewGuid().ToString("N"));

  public VpuManagerComponent Component { get; } = new();

  public BusCommunicationComponent Bus { get; } = new();

  public ScriptedHostAccess Host { get; } = new();

  public SimPriorityQueue Queue { get; } = new();

  public ISimulationSystem Simulation { get; }

  /// <summary>
  /// The unit names of the host's step calls: "A S" for a step, "A B" for a bus event, "A SB" for both.
  /// </summary>
  public IEnumerable<string> Steps => Host.Calls.Where(call => call.EndsWith(" S") || call.EndsWith(" B") || call.EndsWith(" SB"));

  /// <summary>
  /// Example: Ms(10) is FromSeconds(0.01), and Math.Round(0.01 * 1e9) gives 10_000_000 ns.
  /// </summary>
  public static SimulationTime Ms(double milliseconds) => SimulationTime.FromSeconds(milliseconds / 1000);

  /// <summary>
  /// Units are split by model type into the three lists, and a unit of any other type is dropped.
  /// </summary>
  public static ExecutableApplicationModel Application(params SimulationUnitModel[] units) => new()
  {
    Id = Guid.NewGuid(),
    Name = "Test",
    ApplicationProcesses = units.OfType<ApplicationProcessModel>().ToList(),
    TargetMachines = units.OfType<TargetMachineModel>().ToList(),
    SimulatorExtensions = units.OfType<SimulatorExtensionModel>().ToList()
  };

  /// <summary>
  /// By default a unit is x64 with zero offset and drift, and stepSize (in seconds) becomes its
  /// base step size.
  /// </summary>
  public static ApplicationProcessModel ProcessUnit(string name, double stepSize, double offset = 0, double drift = 0) => new()
  {
    Id = Guid.NewGuid(),
    Name = name,
    RuntimeConfiguration = new(new RuntimeConfigurationModel { Offset = offset, Drift = drift }),
    TargetSimulationModule = new() { InstructionSetArchitecture = InstructionSetArchitecture.x64 },
    TargetSoftware = new() { BaseStepSize = stepSize }
  };

  public static TargetMachineModel MachineUnit(string name, double stepSize) => new()
  {
    Id = Guid.NewGuid(),
    Name = name,
    StepSize = stepSize,
    HypervisorConnectionSettings = new() { ConnectionType = ConnectionType.Digital }
  };

  public static SimulatorExtensionModel ExtensionUnit(string name, double? stepSize) => new()
  {
    Id = Guid.NewGuid(),
    Name = name,
    StepSize = stepSize
  };

  /// <summary>
  /// GetProcessById throws ArgumentException when no process has that id, which counts as not
  /// running.
  /// </summary>
  public static bool IsRunning(uint processId)
  {
    try
    {
      return !Process.GetProcessById((int)processId).HasExited;
    }
    catch (ArgumentException)
    {
      return false;
    }
  }

  /// <summary>
  /// Polls every 10 ms and gives up after 10 s by returning false rather than throwing, so callers
  /// must assert the result.
  /// </summary>
  public static bool WaitUntil(Func<bool> condition)
  {
    var stopwatch = Stopwatch.StartNew();
    while (!condition())
    {
      if (stopwatch.Elapsed > TimeSpan.FromSeconds(10))
      {
        return false;
      }

      Thread.Sleep(10);
    }

    return true;
  }

  /// <summary>
  /// The printed messages of this component with the given code.
  /// </summary>
  public IReadOnlyList<string> Messages(int code)
  {
    string printed;
    lock (output)
    {
      printed = text.ToString();
    }

    // The space and parenthesis around the code keep, for example, code 1 from matching lines with
    // code 11 or 12. Splitting on Environment.NewLine matches how Console.WriteLine ends lines,
    // and the trailing empty piece never matches.
    return printed.Split(Environment.NewLine).Where(line => line.Contains($" (99.120.{code}) ")).ToList();
  }

  public ExecutableApplication PreLoad()
  {
    ExecutableApplication application = Simulation.PreLoad();
    isPreLoaded = true;
    return application;
  }

  /// <summary>
  /// PreLoad, Load and Start.
  /// </summary>
  public void Start()
  {
    PreLoad();
    Simulation.Load();
    Simulation.Start();
  }

  public void Unload()
  {
    // Set before Unload runs, so Dispose does not call Unload again if this call throws.
    isUnloaded = true;
    Simulation.Unload();
  }

  /// <summary>
  /// Triggers the queued commands in time order up to the given time and returns their times.
  /// </summary>
  public List<SimulationTime> Trigger(SimulationTime until)
  {
    // TryDequeue hands out the earliest command only while it is due at or before until. A command
    // that a triggered command enqueues at or before until therefore runs in the same call. Each
    // command is removed before it is triggered, and an exception stops the loop, leaving later
    // commands queued.
    var times = new List<SimulationTime>();
    while (Queue.TryDequeue(until, out SimCommand command))
    {
      times.Add(command.Priority.TriggerTime);
      command.Trigger();
    }

    return times;
  }

  public void Dispose()
  {
    // A system that never passed PreLoad, or was already unloaded, is not unloaded again.
    if (isPreLoaded && !isUnloaded)
    {
      Simulation.Unload();
    }

    Simulation.Dispose();
    Component.Shutdown();
    Console.SetOut(console);
    Directory.Delete(Root, true);
  }
}
