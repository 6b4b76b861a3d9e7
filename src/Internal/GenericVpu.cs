/*
 * Drives one simulated processing unit that runs in its own host process. It starts the process,
 * loads it in two phases, then runs, pauses, continues and stops it through hostAccessorClient,
 * and finally unloads and stops the process. The host works in local time. At Start a
 * SimulationTimeConverter built from the configured offset and drift maps local times to global
 * times. For a drifting unit, the local time is also published through a shared time slot. When
 * the host is canceled, unload fails or the process exits on its own, isShutdownNeeded is set, and
 * the stop sequence then relaunches the process so Shutdown can run before the final stop.
 */
namespace torneTec.Veos.Components.VpuManager.Internal
{
  using System;
  using System.Threading;
  using torneTec.Veos.Components.ApplicationCoreServices.Environment;
  using torneTec.Veos.Components.BusCommunication;
  using torneTec.Veos.Components.VpuHostAccess;
  using torneTec.Veos.Components.VpuManager.Internal.Helpers;
  using torneTec.Veos.Components.VpuManager.Internal.SimCommands;
  using torneTec.Veos.Components.VpuManager.Internal.SpecificVpus;
  using torneTec.Veos.Components.VpuManager.Messages;
  using torneTec.Veos.Contracts.DataContracts;
  using torneTec.Veos.Contracts.VeosKernel;
  using torneTec.Veos.Libraries.SimulationCore;
  using torneTec.Veos.Libraries.SimulationCore.Config;
  using torneTec.Veos.Libraries.SimulationCore.Memory;
  using torneTec.Veos.Libraries.SimulationCore.Processes;
  using torneTec.Veos.Libraries.SimulationCore.Timers;
  using torneTec.Veos.Libraries.VeosCore.Exceptions;

  /// <summary>
  /// Also serves as the bus application process that SimulationContext schedules for bus triggers
  /// and step commands.
  /// </summary>
  internal sealed class GenericVpu : IHostAccessorCallbacks, IDisposable, IBusApplicationProcess
  {
    private IApplicationEnvironment environment;
    private SpecificVpuBase specificVpu;
    /// <summary>
    /// Created once in the constructor. It gets the ApplicationId after the process starts and is
    /// passed to both LoadPhaseOne and Shutdown.
    /// </summary>
    private readonly LoadData loadData;
    private double currentDrift;
    /// <summary>
    /// Reset to zero by Start, advanced by UpdateCurrentLocalTime, and reported by StopPhaseTwo for
    /// drifting units.
    /// </summary>
    private SimulationTime currentLocalTime;
    private SimulationTime currentOffset;
    /// <summary>
    /// Null before BeginStartHostProcess and after a stop or Dispose. MiddleStopHostProcess
    /// replaces it when a relaunch for shutdown is needed.
    /// </summary>
    private IHostAccessorClient hostAccessorClient;
    /// <summary>
    /// Set only after LoadPhaseOne returns without throwing. Unload skips the host call while it is
    /// false.
    /// </summary>
    private bool isHostProcessLoaded;
    private bool isProcessRunning;
    /// <summary>
    /// Set by OnExited, by a canceled detectable or by a failed unload. It is cleared again if the
    /// relaunch fails, so the later shutdown steps do nothing.
    /// </summary>
    private bool isShutdownNeeded;
    /// <summary>
    /// Null for units that do not drift. UpdateCurrentLocalTime then skips publishing.
    /// </summary>
    private SharedSimulationTimeAccessor sharedLocalSimulationTime;
    private SimulationTimeConverter simulationTimeConverter;
    private ISimulatorProcess simulatorProcess;

    public SimulationContext SimulationContext { get; }

    public bool ShowNotRespondingMessage => specificVpu.ShowNotRespondingMessage;

    public ApplicationProcess ApplicationProcess { get; }

    /// <summary>
    /// Null-conditional because the client exists only between start and stop of the host process.
    /// </summary>
    public IRespondingDetectable Detectable => hostAccessorClient?.Detectable;

    public IHostAccessorClient HostAccessorClient
    {
      get { return hostAccessorClient; }
    }

    public VpuSimCommand NextStepSimCommand { get; set; }

    /// <summary>
    /// Cleared at the start of Start and checked after the host's Start returns. A stop requested
    /// during that call makes Start return NoTime.
    /// </summary>
    public bool StopRequested { get; private set; }

    /// <summary>
    /// Holds local, not global, time as returned by the host.
    /// </summary>
    public SimulationTime NextLocalStepTime { get; set; }

    public string ProcessId => loadData.ProcessId;

    /// <summary>
    /// Both loadData and ApplicationProcess come from the specific unit.
    /// </summary>
    public GenericVpu(IApplicationEnvironment environment, SpecificVpuBase specificVpu, SimulationContext simulationContext)
    {
      this.environment = environment;
      this.specificVpu = specificVpu;
      loadData = specificVpu.CreateLoadData(this.environment);
      SimulationContext = simulationContext;

      ApplicationProcess = specificVpu.CreateApplicationProcess();
    }

    public void RequestBusTrigger(SimulationTime triggerTime)
    {
      SimulationContext.AddBusTrigger(triggerTime, this);
    }

    public void RequestApplicationProcessStop()
    {
      StopRequested = true;
    }

    public void RemoveFromNextStepSimCommand()
    {
      NextStepSimCommand?.RemoveStepTrigger(this);
      NextStepSimCommand = null;
    }

    /// <summary>
    /// Interlocked.Exchange takes each field and nulls it in one step, so repeated or concurrent
    /// calls dispose each object at most once.
    /// </summary>
    public void Dispose()
    {
      Interlocked.Exchange(ref simulatorProcess, null)?.Dispose();
      Interlocked.Exchange(ref hostAccessorClient, null)?.Dispose();
    }

    public void BeginStartHostProcess()
    {
      // The client's detectable is registered with the not-responding detector before the process
      // is launched.
      hostAccessorClient = VpuManagerComponent.HostAccess.CreateHostAccessorClient(specificVpu.Identifier, this);
      SimulationContext.NotRespondingDetector.Add(hostAccessorClient.Detectable);

      simulatorProcess = specificVpu.CreateSimulatorProcess(environment);
      // Subscribing before BeginStart means an exit during startup still reaches OnExited.
      simulatorProcess.Exited += OnExited;
      simulatorProcess.BeginStart();
    }

    public void EndStartHostProcess(CancellationToken token)
    {
      // Waits up to ProcessStartTimeout and honors the token. isProcessRunning is set only if this
      // returns.
      simulatorProcess.EndStart(LocalSettings.ProcessStartTimeout, token);
      isProcessRunning = true;
      SimulationContext.ProcessJob?.AddProcess(VpuManagerComponent.ModuleName, simulatorProcess.Handle);

      // The same process id, cast to uint, is given to the load data, the application process and
      // the client, so they must be set before LoadPhaseOne sends loadData.
      uint id = (uint)simulatorProcess.ProcessId;
      loadData.ApplicationId = id;
      ApplicationProcess.ApplicationId = id;
      hostAccessorClient.ApplicationId = id;
    }

    public void LoadPhaseOne()
    {
      LogHelper.SubmitMessage(new LoadingMessage(ApplicationProcess.Name));
      hostAccessorClient.LoadPhaseOne(loadData);
      isHostProcessLoaded = true;
    }

    public void LoadPhaseTwo()
    {
      hostAccessorClient.LoadPhaseTwo();
      // The bus event is connected only after the host finishes phase two.
      SimulationContext.BusCommunicationMaster.ConnectBusEvent(this);
    }

    public void Unload()
    {
      // Disconnecting comes first, so it happens even when the checks below return early.
      SimulationContext.BusCommunicationMaster.DisconnectBusEvent();

      // A canceled detectable, for example after OnExited, skips the host call and leaves cleanup
      // to the shutdown path.
      if (hostAccessorClient.Detectable.IsCanceled)
      {
        // Execution session stopped with error, avoid processing.
        isShutdownNeeded = true;
        return;
      }

      if (!isProcessRunning || !isHostProcessLoaded)
      {
        return;
      }

      LogHelper.SubmitMessage(new UnloadingMessage(ApplicationProcess.Name));

      // An unload failure is logged and turned into a shutdown request instead of propagating.
      try
      {
        hostAccessorClient.Unload();
      }
      catch (Exception ex)
      {
        isShutdownNeeded = true;
        LogHelper.Log(VpuManagerComponent.ModuleName, ex, "unloading " + ApplicationProcess.Name);
        LogHelper.SubmitMessage(new CouldNotUnloadMessage(ApplicationProcess.Name));
      }
    }

    public void BeginStopHostProcess()
    {
      if (simulatorProcess != null)
      {
        // Unsubscribing first keeps this intended stop from running OnExited, which would cancel
        // the host and terminate the simulation.
        simulatorProcess.Exited -= OnExited;
        simulatorProcess.BeginStop();
      }
    }

    /// <summary>
    /// Waits for the stop and releases the process and client. If a shutdown is needed, it launches
    /// a fresh client and process; EndStopHostProcess then finishes that start and Shutdown talks
    /// to the new host.
    /// </summary>
    public void MiddleStopHostProcess()
    {
      simulatorProcess?.EndStop(LocalSettings.ProcessStopTimeout);
      Interlocked.Exchange(ref simulatorProcess, null)?.Dispose();
      isProcessRunning = false;

      if (hostAccessorClient != null)
      {
        SimulationContext.NotRespondingDetector.Remove(hostAccessorClient.Detectable);
        hostAccessorClient.Dispose();
        hostAccessorClient = null;
      }

      if (!isShutdownNeeded)
      {
        return;
      }

      hostAccessorClient = VpuManagerComponent.HostAccess.CreateHostAccessorClient(specificVpu.Identifier, this);
      SimulationContext.NotRespondingDetector.Add(hostAccessorClient.Detectable);

      simulatorProcess = specificVpu.CreateSimulatorProcess(environment);
      try
      {
        simulatorProcess.BeginStart();
      }
      catch (Exception ex)
      {
        LogHelper.Log(VpuManagerComponent.ModuleName, ex, "shutting down " + ApplicationProcess.Name);
        LogHelper.SubmitMessage(new CouldNotUnloadMessage(ApplicationProcess.Name));
        // Clearing the flag makes EndStopHostProcess and Shutdown return early.
        isShutdownNeeded = false;
      }
    }

    public void EndStopHostProcess(CancellationToken token)
    {
      if (!isShutdownNeeded)
      {
        return;
      }

      try
      {
        simulatorProcess.EndStart(LocalSettings.ProcessStartTimeout, token);
      }
      catch (Exception ex)
      {
        LogHelper.Log(VpuManagerComponent.ModuleName, ex, "shutting down " + ApplicationProcess.Name);
        LogHelper.SubmitMessage(new CouldNotUnloadMessage(ApplicationProcess.Name));
        // Without a started process there is nothing to shut down, so the later steps are skipped.
        isShutdownNeeded = false;
        return;
      }

      SimulationContext.ProcessJob?.AddProcess(VpuManagerComponent.ModuleName, simulatorProcess.Handle);
    }

    public void Shutdown()
    {
      if (!isShutdownNeeded)
      {
        return;
      }

      LogHelper.SubmitMessage(new ShuttingDownMessage(ApplicationProcess.Name));

      try
      {
        // Failures are logged but not rethrown, so the remaining VPUs can still be handled.
        hostAccessorClient?.Shutdown(loadData);
      }
      catch (Exception ex)
      {
        LogHelper.Log(VpuManagerComponent.ModuleName, ex, "shutting down " + ApplicationProcess.Name);
        LogHelper.SubmitMessage(new CouldNotUnloadMessage(ApplicationProcess.Name));
      }
    }

    public void BeginStopHostProcessAfterShutdown()
    {
      // simulatorProcess is null here unless MiddleStopHostProcess relaunched it, so this does
      // nothing otherwise.
      simulatorProcess?.BeginStop();
    }

    public void EndStopHostProcessAfterShutdown()
    {
      simulatorProcess?.EndStop(LocalSettings.ProcessStopTimeout);
      Interlocked.Exchange(ref simulatorProcess, null)?.Dispose();

      if (hostAccessorClient != null)
      {
        SimulationContext.NotRespondingDetector.Remove(hostAccessorClient.Detectable);
        hostAccessorClient.Dispose();
        hostAccessorClient = null;
      }
    }

    public SimulationTime Start(GlobalSimulationData simulationData)
    {
      LogHelper.SubmitMessage(new StartingMessage(ApplicationProcess.Name));

      // Create an instance of SimulationTimeConverter to handle conversions between local and global times
      StopRequested = false;
      currentOffset = SimulationTime.FromNanoseconds(ApplicationProcess.OffsetInNanoseconds);
      currentDrift = ApplicationProcess.Drift;
      simulationTimeConverter = new SimulationTimeConverter(currentOffset, currentDrift);
      int index;
      // A drifting unit gets its own shared time slot, whose index is passed to the host.
      // Otherwise the host is pointed at the global time index.
      if (simulationTimeConverter.IsDrifting)
      {
        sharedLocalSimulationTime = simulationData.AllocateSharedSimulationTime();
        index = sharedLocalSimulationTime.SimulationTimeIndex;
      }
      else
      {
        sharedLocalSimulationTime = null;
        index = SharedSimulationTimeAccessor.GlobalSimulationTimeIndex;
      }

      var startData = new StartData
      {
        LocalSimulationTimeIndex = (uint)index
      };

      currentLocalTime = SimulationTime.Zero;
      NextLocalStepTime = hostAccessorClient.Start(startData);

      // A NoTime reply from the host means there is no next step; a stop requested during the host
      // call is treated the same.
      if (NextLocalStepTime.IsNoTime || StopRequested)
      {
        return SimulationTime.NoTime;
      }

      return ConvertVpuLocalToGlobalTime(NextLocalStepTime);
    }

    public void StopPhaseOne()
    {
      LogHelper.SubmitMessage(new StoppingMessage(ApplicationProcess.Name));
      hostAccessorClient.StopPhaseOne();
    }

    public void StopPhaseTwo()
    {
      hostAccessorClient.StopPhaseTwo();

      // The local stop time is reported only when drifting.
      if (simulationTimeConverter.IsDrifting)
      {
        LogHelper.SubmitMessage(new LocalStopTimeMessage(currentLocalTime, ApplicationProcess.Name));
      }
    }

    public void Pause()
    {
      LogHelper.SubmitMessage(new PausingMessage(ApplicationProcess.Name));
      hostAccessorClient.Pause();
    }

    public SimulationTime Continue()
    {
      LogHelper.SubmitMessage(new ContinuingMessage(ApplicationProcess.Name));

      // The host returns its next step in local time; it is converted before it is returned.
      SimulationTime nextLocalStepTime = hostAccessorClient.Continue();

      return ConvertVpuLocalToGlobalTime(nextLocalStepTime);
    }

    /// <summary>
    /// NoTime passes through unchanged. An out-of-range result from the converter is reported with
    /// the offending value and rethrown as VeosCoreException.
    /// </summary>
    public SimulationTime ConvertVpuLocalToGlobalTime(SimulationTime vpuLocalTime)
    {
      if (vpuLocalTime.IsNoTime)
      {
        return SimulationTime.NoTime;
      }

      // check overflow of next local step time
      try
      {
        return simulationTimeConverter.ConvertLocalTimeToGlobalTime(vpuLocalTime);
      }
      catch (ArgumentOutOfRangeException ex)
      {
        var message = LogHelper.SubmitMessage(new NextLocalStepTimeOutOfRangeMessage(ex.ActualValue, ApplicationProcess.Name));
        throw new VeosCoreException(message);
      }
    }

    public void SetOverflowTimeout(OverflowTimeoutData overflowTimeoutData)
    {
      hostAccessorClient.SetOverflowTimeout(overflowTimeoutData);
    }

    //Update the time for the VPU, used in the DriftIsEnabled case
    public void UpdateCurrentLocalTime(SimulationTime globalSimulationTime)
    {
      // With no shared slot, the local time is kept only in this object.
      currentLocalTime = simulationTimeConverter.ConvertGlobalTimeToLocalTime(globalSimulationTime);
      sharedLocalSimulationTime?.Update(currentLocalTime);
    }

    /// <summary>
    /// Runs only on an exit that BeginStopHostProcess did not request. Canceling the detectable
    /// makes Unload skip the host, and the simulation is terminated.
    /// </summary>
    private void OnExited(object sender, EventArgs e)
    {
      isProcessRunning = false;
      isShutdownNeeded = true;

      hostAccessorClient.Detectable.Cancel();
      KernelDataForwarder.Instance.TerminateSimulation(VpuManagerComponent.ModuleName);
    }
  }
}
