/*
 * Runs one executable application as a set of VPUs. Each application process, target machine and
 * simulator extension is wrapped in a GenericVpu, their host processes are started, and then all
 * VPUs are driven together through load, start, pause, continue, stop, unload and shutdown. Each
 * lifecycle method calls every VPU in list order, often in separate passes, so that all VPUs
 * finish one phase before any VPU begins the next. A shared SimulationContext holds the
 * step-trigger queue, the communication masters, the log file and the not-responding detector. A
 * replaceable cancellation token lets Cancel end waits on host processes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Google.Protobuf.WellKnownTypes;

using torneTec.Veos.Components.ApplicationCoreServices.Environment;
using torneTec.Veos.Components.VpuManager.Internal.Helpers;
using torneTec.Veos.Components.VpuManager.Internal.SpecificVpus;
using torneTec.Veos.Components.VpuManager.Messages;
using torneTec.Veos.Contracts.DataContracts;
using torneTec.Veos.Contracts.VeosKernel;
using torneTec.Veos.Libraries.DataModel;
using torneTec.Veos.Libraries.SimulationCore;
using torneTec.Veos.Libraries.SimulationCore.Config;
using torneTec.Veos.Libraries.SimulationCore.Memory;
using torneTec.Veos.Libraries.SimulationCore.SimCommands;
using torneTec.Veos.Libraries.SimulationCore.SimTrace;

using InstructionSetArchitecture = torneTec.Veos.Libraries.DataModel.InstructionSetArchitecture;

namespace torneTec.Veos.Components.VpuManager.Internal;

internal sealed class SimulationSystem : ISimulationSystem, IDisposable
{
  /// <summary>
  /// The context is created here, before any VPU exists, so that every VPU built in PreLoad shares
  /// it. The detector handlers are attached before PreLoad starts the detector.
  /// </summary>
  public SimulationSystem(IExecutableApplication executableApplicationDataModel,
                          GlobalSimulationData globalSimulationData,
                          SimPriorityQueue priorityQueue,
                          LoggingSettings loggingSettings)
  {
    this.executableApplicationDataModel = executableApplicationDataModel;
    this.globalSimulationData = globalSimulationData;
    this.loggingSettings = loggingSettings;

    environment = VpuManagerComponent.CoreServices.ApplicationEnvironment;

    simulationContext = new SimulationContext(environment, executableApplicationDataModel, globalSimulationData, priorityQueue);
    simulationContext.NotRespondingDetector.NotRespondingDetected += OnNotRespondingDetected;
    simulationContext.NotRespondingDetector.RespondingDetected += OnRespondingDetected;

    // This only logs a message. Construction still succeeds when matching processes exist.
    CheckAndLogNoSmartServicesOnLinux32();
  }

  /// <summary>
  /// Call this once before Load. The VPU list is only appended to, so calling it again would add a
  /// second set of VPUs.
  /// </summary>
  public ExecutableApplication PreLoad()
  {
    CreateVpusForApplicationProcesses();
    CreateVpusForTargetMachines();
    CreateVpusForSimulatorExtensions();

    // Every host process start is issued before the first wait. Each wait takes the token that is
    // current when it begins, so a Cancel that arrives during start-up ends that wait.
    vpus.ForEach(vpu => vpu.BeginStartHostProcess());
    vpus.ForEach(vpu => vpu.EndStartHostProcess(GetCancellationToken()));

    // Reset SimTraceServer's state just before we start our server. 
    // Note that we always reset the state not just if the server is active but also if it's connected.
    // It's then up to the reset method to check if the flag SimTrace events flag is being reset and 
    // take the necessary action to reset the flag and effect changes if applicable.
    SimTraceContext.ResetServer(loggingSettings.IsEventTracingEnabled);

    if (SimTraceContext.IsActive)
    {
      // This method must be called after SimTraceUserExtBase clients sent their AddEventProvider messages, and prior to calling Enable.
      vpus.ForEach(vpu => SimTraceContext.AddProcess((int)vpu.ApplicationProcess.ApplicationId));

      SimTraceContext.StartServer();
    }

    // Together with the check in OnNotRespondingDetected, this allows at most one deadlock
    // termination per preload.
    deadlockDetected = false;
    simulationContext.NotRespondingDetector.Start(LocalSettings.NotRespondingBarrier);

    // The application process list follows VPU creation order: application processes, then target
    // machines, then simulator extensions.
    return CreateExecutableApplication(executableApplicationDataModel, vpus);
  }

  /// <summary>
  /// Every VPU completes phase one before any VPU enters phase two.
  /// </summary>
  public void Load()
  {
    using (new ScopedDurationTrace(Categories.Load, "LoadPhaseOne"))
    {
      vpus.ForEach(vpu => vpu.LoadPhaseOne());
    }

    using (new ScopedDurationTrace(Categories.Load, "LoadPhaseTwo"))
    {
      vpus.ForEach(vpu => vpu.LoadPhaseTwo());
    }
  }

  /// <summary>
  /// The first Cancel ends any wait still in progress and makes the detector cancel on detection.
  /// The finally block reports the simulation as finished even if a VPU throws.
  /// </summary>
  public void Unload()
  {
    try
    {
      Cancel();

      using (new ScopedDurationTrace(Categories.Load, "Unload"))
      {
        vpus.ForEach(vpu => vpu.Unload());
        vpus.ForEach(vpu => vpu.BeginStopHostProcess());
        vpus.ForEach(vpu => vpu.MiddleStopHostProcess());
        vpus.ForEach(vpu => vpu.EndStopHostProcess(GetCancellationToken()));
      }

      // This cancels the token taken by the stop waits above, so anything still holding that token
      // stops waiting before shutdown begins.
      Cancel();

      using (new ScopedDurationTrace(Categories.Load, "Shutdown"))
      {
        vpus.ForEach(vpu => vpu.Shutdown());
        vpus.ForEach(vpu => vpu.BeginStopHostProcessAfterShutdown());
        vpus.ForEach(vpu => vpu.EndStopHostProcessAfterShutdown());
      }

      simulationContext.NotRespondingDetector.Stop();
    }
    finally
    {
      SimTraceContext.SimulationFinished();
    }
  }

  public void Start()
  {
    using (new ScopedDurationTrace(Categories.SimulationProcessing, "Start", simulationContext.CurrentSimulationTime))
    {
      // Pending step commands and the current time are cleared before any VPU starts, so trigger
      // times left from an earlier run are dropped.
      simulationContext.Reset();
      globalSimulationData.Reset();
      simulationContext.PortCommunicationMaster.Reset();
      simulationContext.BusCommunicationMaster.Reset();

      vpus.ForEach(vpu =>
      {
        var nextStepTime = vpu.Start(globalSimulationData);
        // A VPU that returns NoTime schedules nothing. Any other time becomes its step trigger,
        // and the context throws if that time is not later than the current simulation time.
        if (!nextStepTime.IsNoTime)
        {
          simulationContext.UpdateNextStepTrigger(nextStepTime, vpu);
        }
      });
    }
  }

  public void Stop()
  {
    // Both stop phases run as separate passes over all VPUs, in the same way as Load.
    using (new ScopedDurationTrace(Categories.SimulationProcessing, "StopPhaseOne", simulationContext.CurrentSimulationTime))
    {
      vpus.ForEach(vpu => vpu.StopPhaseOne());
    }

    using (new ScopedDurationTrace(Categories.SimulationProcessing, "StopPhaseTwo"))
    {
      vpus.ForEach(vpu => vpu.StopPhaseTwo());
    }
  }

  public void Pause()
  {
    using (new ScopedDurationTrace(Categories.SimulationProcessing, "Pause", simulationContext.CurrentSimulationTime))
    {
      vpus.ForEach(vpu => vpu.Pause());
    }
  }

  public void Continue()
  {
    using (new ScopedDurationTrace(Categories.SimulationProcessing, "Continue", simulationContext.CurrentSimulationTime))
    {
      vpus.ForEach(vpu =>
      {
        // This goes through the same rescheduling as Start. Because UpdateNextStepTrigger returns
        // early when the trigger time is unchanged, a VPU resuming at its old time keeps its old
        // command.
        var nextStepTime = vpu.Continue();
        if (!nextStepTime.IsNoTime)
        {
          simulationContext.UpdateNextStepTrigger(nextStepTime, vpu);
        }
        else
        {
          // This is a target machine, which had no sim commands during pause quit
          vpu.RemoveFromNextStepSimCommand();
          vpu.RequestApplicationProcessStop();
        }
      });
    }
  }

  /// <summary>
  /// This only signals SimTrace. VPUs and host processes are left as they are.
  /// </summary>
  public void Terminate()
  {
    SimTraceContext.SimulationFinished();
  }

  public void Cancel()
  {
    CancelCurrentAction();
    // CancelOnDetection is set to true here and is never set back to false in this class.
    simulationContext.NotRespondingDetector.CancelOnDetection = true;
  }

  public void SetOverflowTimeout(OverflowTimeoutData overflowTimeoutData)
  {
    using (new ScopedDurationTrace(Categories.Load, "SetOverflowTimeout"))
    {
      vpus.ForEach(vpu => vpu.SetOverflowTimeout(overflowTimeoutData));
    }
  }

  /// <summary>
  /// The detector is stopped first so that no detector events run during teardown. Host processes
  /// are stopped here as well as in Unload, and the SimTrace server is stopped last.
  /// </summary>
  public void Dispose()
  {
    simulationContext.NotRespondingDetector.Stop();
    simulationContext.NotRespondingDetector.NotRespondingDetected -= OnNotRespondingDetected;
    simulationContext.NotRespondingDetector.Dispose();

    simulationContext.BusCommunicationMaster.Dispose();
    simulationContext.PortCommunicationMaster.Dispose();

    vpus.ForEach(vpu => vpu.BeginStopHostProcessAfterShutdown());
    vpus.ForEach(vpu => vpu.EndStopHostProcessAfterShutdown());
    vpus.ForEach(vpu => vpu.Dispose());

    // ProcessJob is only created on Windows and is null on other platforms.
    simulationContext.ProcessJob?.Dispose();

    simulationContext.LogFile.Stop();

    SimTraceContext.StopServer();
  }

  private static ExecutableApplication CreateExecutableApplication(IExecutableApplication executable,
                                                                   IEnumerable<GenericVpu> vpus)
  {
    var application = new ExecutableApplication()
    {
      Id = executable.Id.ToString(),
      Name = executable.Name,
      Author = executable.MetaData.Author,
      Description = executable.MetaData.Description,
      CreationDateTimeUtc = Timestamp.FromDateTime(executable.MetaData.CreationDateTimeUtc)
    };

    foreach (var vpu in vpus)
    {
      application.ApplicationProcesses.Add(vpu.ApplicationProcess);
    }

    return application;
  }

  /// <summary>
  /// The current source is cancelled and replaced inside the lock. Tokens handed out earlier stay
  /// cancelled, while later calls to GetCancellationToken receive a fresh token that is not
  /// cancelled.
  /// </summary>
  private void CancelCurrentAction()
  {
    lock (lockCancellationTokenSource)
    {
      cancellationTokenSource.Cancel();
      cancellationTokenSource = new CancellationTokenSource();
    }
  }

  /// <summary>
  /// The same lock as CancelCurrentAction ensures a caller never reads the field while it is being
  /// replaced.
  /// </summary>
  private CancellationToken GetCancellationToken()
  {
    lock (lockCancellationTokenSource)
    {
      return cancellationTokenSource.Token;
    }
  }

  private void CreateVpusForApplicationProcesses()
  {
    // Indices start at 1. applicationIndexWithRtt goes up only after a real-time-testing process,
    // so such a process and the ones following it up to the next one share an index; for example
    // flags [yes, no, yes] give 1, 2, 2.
    uint applicationIndex = 1;
    uint applicationIndexWithRtt = 1;

    uint totalApplicationsCount = (uint)executableApplicationDataModel.ApplicationProcesses.Count;
    // Both totals go to every NormalVpu. For flags [yes, no, yes], the totals are 3 and 2.
    uint totalApplicationsWithRttCount = (uint)executableApplicationDataModel.ApplicationProcesses.Count(proc => proc.IsRealTimeTestingEnabled());

    foreach (var applicationProcess in executableApplicationDataModel.ApplicationProcesses)
    {
      var vpu = new NormalVpu(executableApplicationDataModel, applicationProcess, applicationIndex, totalApplicationsCount, applicationIndexWithRtt, totalApplicationsWithRttCount, simulationContext, loggingSettings);
      var genericVpu = new GenericVpu(environment, vpu, simulationContext);
      vpus.Add(genericVpu);

      applicationIndex++;
      if (applicationProcess.IsRealTimeTestingEnabled())
      {
        applicationIndexWithRtt++;
      }
    }
  }

  private void CreateVpusForTargetMachines()
  {
    // Each target machine gets one AdaptiveVpu, and no index is assigned.
    foreach (var target in executableApplicationDataModel.TargetMachines)
    {
      var vpu = new AdaptiveVpu(executableApplicationDataModel, target, simulationContext, loggingSettings);
      var genericVpu = new GenericVpu(environment, vpu, simulationContext);
      vpus.Add(genericVpu);
    }
  }

  private void CreateVpusForSimulatorExtensions()
  {
    foreach (var target in executableApplicationDataModel.SimulatorExtensions)
    {
      var vpu = new SimulatorExtensionVpu(executableApplicationDataModel, target, simulationContext, loggingSettings);
      var genericVpu = new GenericVpu(environment, vpu, simulationContext);
      vpus.Add(genericVpu);
    }
  }

  /// <summary>
  /// Because of the &amp;&amp; short-circuit, once a deadlock has been found the port check is
  /// skipped for the rest of the run, so the simulation is terminated at most once. The
  /// not-responding message is still logged on every report when the VPU allows it.
  /// </summary>
  private void OnNotRespondingDetected(object sender, NotRespondingDetectorEventArgs e)
  {
    if (!deadlockDetected && simulationContext.PortCommunicationMaster.DetectAndLogDeadlocks(globalSimulationData.SimulationTickCounter))
    {
      KernelDataForwarder.Instance.TerminateSimulation(VpuManagerComponent.ModuleName);
      deadlockDetected = true;
    }

    // The reported detectable must belong to one of these VPUs. If none matches, the
    // null-forgiving access below throws.
    GenericVpu? vpu = vpus.Find(v => v.Detectable == e.Detectable);
    if (vpu!.ShowNotRespondingMessage)
    {
      LogHelper.SubmitMessage(new HostProcessNotRespondingMessage(LocalSettings.NotRespondingBarrier, vpu.ApplicationProcess.Name));
    }
  }

  private void OnRespondingDetected(object sender, RespondingDetectorEventArgs e)
  {
    GenericVpu? vpu = vpus.Find(v => v.Detectable == e.Detectable);
    if (vpu!.ShowNotRespondingMessage)
    {
      // Duration is taken from the event, so the message states how long the process was
      // unresponsive.
      LogHelper.SubmitMessage(new HostProcessRespondingAgainMessage(e.Duration, vpu.ApplicationProcess.Name));
    }
  }

  private void CheckAndLogNoSmartServicesOnLinux32()
  {
    var processesWithLinux32DaqService = executableApplicationDataModel.ApplicationProcesses.Where(HasLinux32DaqService);
    string apps = string.Join(", ", processesWithLinux32DaqService.Select(process => process.Name));
    // An empty joined string means no process matched, so nothing is logged.
    if (apps.Length > 0)
    {
      LogHelper.SubmitMessage(new SmartServicesNotAvailableLinuxX86(apps));
    }
  }

  private static bool HasLinux32DaqService(IApplicationProcess process)
  {
    var isLinux = process.TargetSimulationModule.OsType == OsType.Linux;
    var isIntelX86 = process.TargetSimulationModule.InstructionSetArchitecture == InstructionSetArchitecture.IntelX86;
    var isDaqManagerEnabled = LocalSettings.IsDaqManagerEnabled;
    // A missing DAQ service value counts as disabled.
    var hasEnabled32BitDaqService = process.ExperimentConfiguration.DsDaqService.Value?.Enabled ?? false;
    // All four conditions must hold. On a Windows x86 target, for example, the result is false
    // whatever the DAQ settings are.
    return isLinux && isIntelX86 && hasEnabled32BitDaqService && isDaqManagerEnabled;
  }

  private readonly object lockCancellationTokenSource = new();

  /// <summary>
  /// The list order is the creation order, and every lifecycle pass follows it.
  /// </summary>
  private readonly List<GenericVpu> vpus = new();
  private readonly IApplicationEnvironment environment;

  /// <summary>
  /// Only CancelCurrentAction replaces this field, always while holding
  /// lockCancellationTokenSource.
  /// </summary>
  private CancellationTokenSource cancellationTokenSource = new();

  private bool deadlockDetected;

  private readonly IExecutableApplication executableApplicationDataModel;

  private readonly GlobalSimulationData globalSimulationData;

  private readonly LoggingSettings loggingSettings;

  private readonly SimulationContext simulationContext;
}
