// The host's part of one simulation run: Host APPLICATION.json STOPTIME (in seconds).
using System;
using System.Globalization;
using System.IO;
using System.Linq;

using torneTec.Veos.Components;
using torneTec.Veos.Components.ApplicationCoreServices;
using torneTec.Veos.Components.BusCommunication;
using torneTec.Veos.Components.PortCommunication;
using torneTec.Veos.Components.VpuHostAccess;
using torneTec.Veos.Contracts.VeosKernel;
using torneTec.Veos.Libraries.DataModel;
using torneTec.Veos.Libraries.SimulationCore;
using torneTec.Veos.Libraries.SimulationCore.Config;
using torneTec.Veos.Libraries.SimulationCore.Memory;
using torneTec.Veos.Libraries.SimulationCore.SimCommands;
using torneTec.Veos.Libraries.SimulationCore.Timers;

// Exactly two arguments are required. A wrong count exits with 2, which keeps it apart from 1, the
// code for a failure during the run.
if (args.Length != 2)
{
  Console.Error.WriteLine("usage: Host APPLICATION.json STOPTIME");
  return 2;
}

// Each run gets a fresh folder. The GUID in "N" format is 32 hex digits without hyphens, so
// concurrent runs never share a root, and the finally block deletes it.
string root = Path.Combine(Path.GetTempPath(), "vpu-host-" + Guid.NewGuid().ToString("N"));
var component = new VpuManagerComponent();
try
{
  IExecutableApplication application = ExecutableApplicationModel.Load(args[0]);
  // Invariant culture makes "2.5" mean 2.5 seconds under any locale. A malformed number throws and
  // ends in exit code 1.
  SimulationTime stopTime = SimulationTime.FromSeconds(double.Parse(args[1], CultureInfo.InvariantCulture));

  VpuManagerComponent.BusCommunication = new BusCommunicationComponent();
  // Building the core services creates the folders under root, so root exists only from this point
  // on.
  VpuManagerComponent.CoreServices = new ApplicationCoreServicesComponent(root);
  VpuManagerComponent.HostAccess = new VpuHostAccessComponent();
  VpuManagerComponent.PortCommunication = new PortCommunicationComponent();
  component.Start();

  var queue = new SimPriorityQueue();
  ISimulationSystem system = component.VpuManager.CreateSimulationSystem(application, new GlobalSimulationData(), queue, new LoggingSettings());

  ExecutableApplication described = system.PreLoad();
  Console.WriteLine($"Application {described.Name} ({described.Id}):");
  foreach (ApplicationProcess process in described.ApplicationProcesses)
  {
    string features = string.Join(", ", process.Features.Select(feature => $"{feature.Key}={feature.Value}"));
    Console.WriteLine($"  {process.Name}: {process.Kind}, step size {process.StepSizeInNanoseconds} ns, offset {process.OffsetInNanoseconds} ns, drift {process.Drift}; {features}");
  }

  system.Load();
  system.SetOverflowTimeout(new OverflowTimeoutData { TimeoutNanos = 1_000_000_000 });
  system.Start();
  // Runs to half the stop time using integer division: 3 s = 3,000,000,000 ns stops at
  // 1,500,000,000 ns. The run pauses and continues there before going on to the stop time.
  Trigger(queue, SimulationTime.FromNanoseconds(stopTime.TotalNanoseconds / 2));
  system.Pause();
  system.Continue();
  Trigger(queue, stopTime);
  system.Stop();
  system.Unload();
  system.Terminate();
  system.Dispose();
  return 0;
}
catch (Exception exception)
{
  Console.Error.WriteLine($"error: {exception.Message}");
  return 1;
}
finally
{
  component.Shutdown();
  // Root may be missing when the failure happened before the core services were built.
  if (Directory.Exists(root))
  {
    Directory.Delete(root, true);
  }
}

// Triggers the queued commands in time order up to the given time, or until a termination is requested.
static void Trigger(SimPriorityQueue queue, SimulationTime until)
{
  // Termination is checked before each dequeue, so no further command leaves the queue once it is
  // requested. While the count stays nonzero, the second Trigger call returns at once.
  while (KernelDataForwarder.Instance.TerminationRequests == 0 && queue.TryDequeue(until, out SimCommand command))
  {
    Console.WriteLine($"t = {command.Priority.TriggerTime}");
    command.Trigger();
  }
}
