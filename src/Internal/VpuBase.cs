/*
 * Base for a simulated processing unit whose application runs in a separate host process reached
 * through an accessor client. The host is driven in stages: start the host and wait for it, load
 * in two phases, start, trigger repeatedly, stop in two phases, unload, then stop the host. If
 * unloading fails, the ForShutdown methods launch a second host only to run Shutdown, and each of
 * those steps acts only when isShutdownNeeded is set. Scheduled triggers, bus events and timer
 * events share the step timer and the current local time. A drifting timer also publishes local
 * time to a shared slot.
 */
using System;

using torneTec.Veos.Components.BusCommunication;
using torneTec.Veos.Components.VpuHostAccess;
using torneTec.Veos.Components.VpuManager.Messages;
using torneTec.Veos.Contracts.VeosKernel;
using torneTec.Veos.Libraries.SimulationCore;
using torneTec.Veos.Libraries.SimulationCore.DataContracts;
using torneTec.Veos.Libraries.SimulationCore.Exceptions;
using torneTec.Veos.Libraries.SimulationCore.Memory;
using torneTec.Veos.Libraries.SimulationCore.Messages;
using torneTec.Veos.Libraries.SimulationCore.Processes;
using torneTec.Veos.Libraries.SimulationCore.Timers;
using torneTec.Veos.Libraries.VeosCore.Exceptions;
using torneTec.Veos.Libraries.VeosCore.Logging;


namespace torneTec.Veos.Components.VpuManager.Internal
{
  internal abstract class VpuBase : IVpuAccessorCallbacks, IDisposable, IRespondingDetectable, IBusCommunicationCallbacks
  {
    private readonly string fileSystemIdentifier;
    private readonly string processNameWithArguments;
    /// <summary>
    /// Wait limits for host start and stop. A start that misses its limit reports CouldNotStartHost
    /// and leaves the process marked not running.
    /// </summary>
    private readonly TimeSpan processStartTimeout = TimeSpan.FromSeconds(30);
    private readonly TimeSpan processStopTimeout = TimeSpan.FromSeconds(5);
    private readonly LoadData loadData;

    private IVpuAccessorClient vpuAccessorClient;
    private IntTimer timer;
    private ISimulatorProcess simulatorProcess;
    private SimulationTime currentLocalTime;
    /// <summary>
    /// Set when Unload returns false or throws. It gates every ForShutdown step and Shutdown
    /// itself.
    /// </summary>
    private bool isShutdownNeeded;
    /// <summary>
    /// True only after a host start was confirmed. Most lifecycle methods return early while it is
    /// false.
    /// </summary>
    private bool processRunning;
    private double currentDrift;
    private SimulationTime currentOffset;
    private SharedSimulationTimeAccessor sharedLocalSimulationTime;
    private bool hostProcessLoaded;

    protected VpuBase(ApplicationProcess applicationProcess, LoadData loadData, string processName, string fileSystemIdentifier, SimulationContext simulationContext)
    {
      this.fileSystemIdentifier = fileSystemIdentifier;
      this.processNameWithArguments = $"{processName}.{fileSystemIdentifier}";
      this.ApplicationProcess = applicationProcess;
      this.loadData = loadData;
      this.SimulationContext = simulationContext;
    }

    public SimulationContext SimulationContext { get; }

    /// <summary>
    /// With no accessor client the duration is TimeSpan.MinValue, which is below any timeout. The
    /// detector then never treats this VPU as overdue, and Abort returns false.
    /// </summary>
    public TimeSpan DurationOfCurrentEndCall => this.vpuAccessorClient?.Detectable?.DurationOfCurrentEndCall ?? TimeSpan.MinValue;

    public ApplicationProcess ApplicationProcess { get; }

    public bool HasBypassing
    {
      // Checks the load data, not the ApplicationProcess record, for a bypass service.
      get { return this.loadData.ApplicationProcess?.BypassService != null; }
    }

    public abstract string TypeDisplayName { get; }

    protected abstract TimeSpan AbortionTimeout { get; }

    /// <summary>
    /// The accessor client is created before the process is launched. The Exited handler is
    /// attached before RequestStart, so it is in place from launch onward.
    /// </summary>
    public void RequestStartOfHostProcess()
    {
      this.vpuAccessorClient = VpuManagerComponent.VpuHostAccess.CreateVpuAccessorClient(this.fileSystemIdentifier, this);
      this.simulatorProcess = this.CreateSimulatorProcess(this.fileSystemIdentifier);
      this.simulatorProcess.Exited += this.OnExited;
      this.simulatorProcess.RequestStart();
    }

    /// <summary>
    /// The process id is stored as the application id even when the start timed out, and that id
    /// later tags timer event ids. A zero handle is not added to the process job.
    /// </summary>
    public bool WaitForStartOfHostProcess()
    {
      if (!this.simulatorProcess.WaitForStarted(this.processStartTimeout))
      {
        new CouldNotStartHostMessage(this.TypeDisplayName, this.ApplicationProcess.Name).Submit();
      }
      else
      {
        this.processRunning = true;
        if (this.simulatorProcess.Handle != IntPtr.Zero)
        {
          this.SimulationContext.ProcessJob.AddProcess(this.simulatorProcess.Handle);
        }
      }

      this.FinishInitialization((uint)this.simulatorProcess.ProcessId);

      return this.processRunning;
    }

    public void LoadPhaseOne()
    {
      if (!this.processRunning)
      {
        return;
      }

      new LoadingMessage(this.TypeDisplayName, this.ApplicationProcess.Name).Submit();
      this.vpuAccessorClient.LoadPhaseOne(this.loadData);
      // Records that a load was sent, so Unload acts only on a host that was loaded.
      this.hostProcessLoaded = true;
    }

    public void LoadPhaseTwo()
    {
      if (!this.processRunning)
      {
        return;
      }

      this.vpuAccessorClient.LoadPhaseTwo();
      // Bus events are connected only after the second load phase, with this instance as the
      // callback target for OnBusEventBegins and OnBusEventEnds.
      this.SimulationContext.BusCommunicationMaster.ConnectBusEvent(this, this.loadData.ProcessId);
    }

    public void Unload()
    {
      if (!this.processRunning || !this.hostProcessLoaded)
      {
        return;
      }

      new UnloadingMessage(this.TypeDisplayName, this.ApplicationProcess.Name).Submit();
      // Bus callbacks are detached before the host is asked to unload.
      this.SimulationContext.BusCommunicationMaster.DisconnectBusEvent(this);

      try
      {
        // A false result or any exception marks the application for the later shutdown pass. The
        // loaded flag is cleared either way.
        this.isShutdownNeeded = !this.vpuAccessorClient.Unload();
      }
      catch (Exception exception)
      {
        this.isShutdownNeeded = true;

        LogHelper.Log(exception, $"during unloading {this.TypeDisplayName} {this.ApplicationProcess.Name}");
        new CouldNotUnloadMessage(this.TypeDisplayName, this.ApplicationProcess.Name).Submit();
      }

      this.hostProcessLoaded = false;
    }

    public void RequestStopOfHostProcess()
    {
      if (!this.processRunning)
      {
        return;
      }

      this.simulatorProcess.RequestStop();
    }

    public void WaitForStopOfHostProcess()
    {
      if (!this.processRunning)
      {
        return;
      }

      // After the wait, the Exited handler is detached. The process and client are then released
      // and set to null, so a later Dispose skips them.
      this.simulatorProcess.WaitForStopped(this.processStopTimeout);
      this.simulatorProcess.Exited -= this.OnExited;
      this.simulatorProcess.Dispose();
      this.simulatorProcess = null;

      this.vpuAccessorClient.Dispose();
      this.vpuAccessorClient = null;
    }

    /// <summary>
    /// Launches a fresh host with a new accessor client only for Shutdown. Unlike the normal start,
    /// no Exited handler is attached, so an exit of this host does not trigger the abort, dump and
    /// termination path.
    /// </summary>
    public void RequestStartOfHostProcessForShutdown()
    {
      if (!this.isShutdownNeeded)
      {
        return;
      }

      new ShuttingDownMessage(this.TypeDisplayName, this.ApplicationProcess.Name).Submit();
      this.vpuAccessorClient = VpuManagerComponent.VpuHostAccess.CreateVpuAccessorClient(this.fileSystemIdentifier, this);
      this.simulatorProcess = this.CreateSimulatorProcess(this.fileSystemIdentifier);
      this.simulatorProcess.RequestStart();
    }

    public void WaitForStartOfHostProcessForShutdown()
    {
      if (!this.isShutdownNeeded)
      {
        return;
      }

      // A timeout here clears processRunning, which makes Shutdown and the later stop steps return
      // early.
      if (!this.simulatorProcess.WaitForStarted(this.processStartTimeout))
      {
        this.processRunning = false;
        return;
      }

      this.processRunning = true;
      this.SimulationContext.ProcessJob.AddProcess(this.simulatorProcess.Handle);
    }

    public void Shutdown()
    {
      if (!this.processRunning || !this.isShutdownNeeded)
      {
        return;
      }

      try
      {
        // Passes the same load data that was used for loading. A failure is logged and reported
        // with the unload message.
        this.vpuAccessorClient.Shutdown(this.loadData);
      }
      catch (Exception exception)
      {
        LogHelper.Log(exception, $"during shutting down {this.TypeDisplayName} {this.ApplicationProcess.Name}");
        new CouldNotUnloadMessage(this.TypeDisplayName, this.ApplicationProcess.Name).Submit();
      }
    }

    public void RequestStopOfHostProcessForShutdown()
    {
      if (!this.processRunning || !this.isShutdownNeeded)
      {
        return;
      }

      this.simulatorProcess.RequestStop();
    }

    public void WaitForStopOfHostProcessForShutdown()
    {
      if (!this.processRunning || !this.isShutdownNeeded)
      {
        return;
      }

      this.simulatorProcess.WaitForStopped(this.processStopTimeout);
      this.simulatorProcess.Dispose();
      this.simulatorProcess = null;
      this.vpuAccessorClient.Dispose();
      this.vpuAccessorClient = null;
    }

    public SimulationTime Start(GlobalSimulationData simulationData)
    {
      new StartingMessage(this.TypeDisplayName, this.ApplicationProcess.Name).Submit();

      // Drift, offset and base step size build the step timer. The first local time is the timer's
      // next local time, taken before any step.
      this.currentDrift = this.ApplicationProcess.Drift;
      this.currentOffset = SimulationTime.FromNanoseconds(this.ApplicationProcess.OffsetInNanoseconds);
      this.timer = new IntTimer((SimulationTime)this.loadData.BaseStepSize, this.currentOffset, this.currentDrift);
      this.currentLocalTime = this.timer.NextLocalTime;
      int localSimulationTimeIndex;
      // A drifting timer gets its own shared time slot, which UpdateCurrentLocalTime keeps
      // current. Otherwise the host is pointed at the global time slot.
      if (this.timer.IsDrifting)
      {
        this.sharedLocalSimulationTime = simulationData.AllocateSharedSimulationTime();
        localSimulationTimeIndex = this.sharedLocalSimulationTime.SimulationTimeIndex;
      }
      else
      {
        this.sharedLocalSimulationTime = null;
        localSimulationTimeIndex = SharedSimulationTimeAccessor.GlobalSimulationTimeIndex;
      }

      var startData = new StartData
      {
        CustomStopCommands = { this.ApplicationProcess.CustomStopCommands },
        LocalSimulationTimeIndex = (uint)localSimulationTimeIndex,
      };

      this.vpuAccessorClient.Start(startData);

      // The caller uses this global time to schedule the first trigger.
      return this.timer.NextGlobalTime;
    }

    public void StopPhaseOne()
    {
      new StoppingMessage(this.TypeDisplayName, this.ApplicationProcess.Name).Submit();

      this.timer.Stop();
      this.vpuAccessorClient.StopPhaseOne();
    }

    public void StopPhaseTwo()
    {
      this.vpuAccessorClient.StopPhaseTwo();

      // The local stop time is reported only for a drifting timer.
      if (this.timer.IsDrifting)
      {
        new LocalStopTimeMessage(this.TypeDisplayName, this.currentLocalTime, this.ApplicationProcess.Name).Submit();
      }
    }

    public void Pause()
    {
      new PausingMessage(this.TypeDisplayName, this.ApplicationProcess.Name).Submit();
      this.vpuAccessorClient.Pause();
    }

    public void Continue()
    {
      new ContinuingMessage(this.TypeDisplayName, this.ApplicationProcess.Name).Submit();
      this.vpuAccessorClient.Continue();
    }

    /// <summary>
    /// Starts one step: the timer advances, the new local time is recorded and published, and the
    /// host is triggered asynchronously. EndTrigger must follow to end that command and return the
    /// next step's global time. An overflow is reported and rethrown as VeosCoreException.
    /// </summary>
    public void BeginTrigger()
    {
      try
      {
        this.timer.Step();
      }
      catch (SimulationTimeOverflowException exception)
      {
        string message = exception.CreateMessageForUser($"trigger time for {this.ApplicationProcess.Name}");

        new ErrorMessage(message).Submit();
        throw new VeosCoreException(message);
      }

      this.UpdateCurrentLocalTime(this.timer.CurrentLocalTime);
      this.vpuAccessorClient.TriggerAsync();
    }

    public SimulationTime EndTrigger()
    {
      this.vpuAccessorClient.EndAsyncCommand();
      return this.timer.NextGlobalTime;
    }

    /// <summary>
    /// Timer events and bus events carry global time, so both convert it to this VPU's local time
    /// before recording it.
    /// </summary>
    public void TriggerTimerEvent(SimCommands.TriggerEventId triggerEventId, SimulationTime simulationTime)
    {
      this.UpdateCurrentLocalTime(this.timer.ConvertGlobalTimeToLocalTime(simulationTime));
      this.vpuAccessorClient.TriggerTimerEvent(triggerEventId.Id);
    }

    public void SetOverflowTimeout(OverflowTimeoutData overflowTimeoutData)
    {
      this.vpuAccessorClient.SetOverflowTimeout(overflowTimeoutData);
    }

    public void RequestVpuStop()
    {
      this.timer.Stop();
    }

    /// <summary>
    /// Restarting an id replaces any pending event with that id. Example: local time 10 ms, VPU
    /// offset 0 and event offset 5 ms give a local start of 15 ms. The event timer then fires once
    /// per period and is first queued at its matching global time.
    /// </summary>
    public void TimerEventStart(uint id, SimulationTime offset, SimulationTime period)
    {
      this.TimerEventCancel(id);

      SimulationTime localEventStartTime;
      try
      {
        localEventStartTime = this.currentLocalTime + this.currentOffset + offset;
      }
      catch (SimulationTimeOverflowException exception)
      {
        string message = exception.CreateMessageForUser($"timer event for {id.ToString()}");

        new ErrorMessage(message).Submit();
        throw new VeosCoreException(message);
      }

      var intTimer = new IntTimer(period, localEventStartTime, this.currentDrift);

      // The id is paired with the application id, which is the host's process id, so equal ids
      // from different VPUs stay distinct.
      var triggerEventId = new SimCommands.TriggerEventId(id, this.loadData.ApplicationId);
      var triggerEvent = new SimCommands.TriggerEvent(triggerEventId, this, intTimer);

      this.SimulationContext.GetSimCommand(intTimer.NextGlobalTime).TriggerEvents.Add(triggerEvent);
    }

    public void TimerEventCancel(uint id)
    {
      var triggerEventId = new SimCommands.TriggerEventId(id, this.loadData.ApplicationId);
      SimCommands.TriggerEvents.Remove(triggerEventId);
    }

    protected abstract ISimulatorProcess CreateSimulatorProcess(string fileSystemIdentifier);

    public void Dispose()
    {
      this.simulatorProcess?.Dispose();
      this.vpuAccessorClient?.Dispose();
    }

    public bool Abort()
    {
      // Abort is attempted only once the current end call has lasted longer than AbortionTimeout.
      // The result is true only if the call was then aborted.
      return this.DurationOfCurrentEndCall > this.AbortionTimeout && this.vpuAccessorClient.Detectable.Abort();
    }

    public void OnBusEventBegins(SimulationTime currentTime, int handleId)
    {
      this.UpdateCurrentLocalTime(this.timer.ConvertGlobalTimeToLocalTime(currentTime));
      this.vpuAccessorClient.BusTriggerAsync(handleId);
    }

    public void OnBusEventEnds()
    {
      this.vpuAccessorClient.EndAsyncCommand();
    }

    private void FinishInitialization(uint applicationId)
    {
      this.loadData.ApplicationId = applicationId;
      this.ApplicationProcess.ApplicationId = applicationId;
    }

    /// <summary>
    /// An unexpected host exit aborts the pending call, passes on the dump file and exit code, and
    /// requests termination of the whole simulation.
    /// </summary>
    private void OnExited(object sender, ProcessExitedEventArgs e)
    {
      this.vpuAccessorClient.Detectable.Abort();
      KernelDataForwarder.Instance.PushDumpFile(this.processNameWithArguments, e.DumpFilePath, e.ExitCode, false);
      KernelDataForwarder.Instance.RequestSimulationTerminate();
    }

    /// <summary>
    /// The shared slot exists only for a drifting timer, so for other timers only the field
    /// changes.
    /// </summary>
    private void UpdateCurrentLocalTime(SimulationTime localSimulationTime)
    {
      this.currentLocalTime = localSimulationTime;

      this.sharedLocalSimulationTime?.Update(localSimulationTime);
    }
  }
}
