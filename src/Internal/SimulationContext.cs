using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

using torneTec.Veos.Components.ApplicationCoreServices.Environment;
using torneTec.Veos.Components.BusCommunication;
using torneTec.Veos.Components.PortCommunication;
using torneTec.Veos.Components.VpuManager.Internal.Helpers;
using torneTec.Veos.Components.VpuManager.Internal.SimCommands;
using torneTec.Veos.Components.VpuManager.Messages;
using torneTec.Veos.Contracts.HostAccess;
using torneTec.Veos.Libraries.DataModel;
using torneTec.Veos.Libraries.SimulationCore;
using torneTec.Veos.Libraries.SimulationCore.Config;
using torneTec.Veos.Libraries.SimulationCore.Memory;
using torneTec.Veos.Libraries.SimulationCore.Processes;
using torneTec.Veos.Libraries.SimulationCore.SimCommands;
using torneTec.Veos.Libraries.SimulationCore.SimTrace;
using torneTec.Veos.Libraries.SimulationCore.Timers;
using torneTec.Veos.Libraries.VeosCore.Exceptions;
using torneTec.Veos.Libraries.VeosCore.Logging;

namespace torneTec.Veos.Components.VpuManager.Internal;

internal sealed class SimulationContext
{
  /// <summary>
  /// Host process log, capped at 33554432 bytes, which is 32 MiB.
  /// </summary>
  public LogFile LogFile { get; } = new LogFile(33554432L);

  public NotRespondingDetector NotRespondingDetector { get; } = new(LocalSettings.NotRespondingDetectorInterval);

  public IBusCommunicationMaster BusCommunicationMaster { get; }

  public IPortCommunicationMaster PortCommunicationMaster { get; }

  public GlobalSimulationData GlobalSimulationData { get; }

  /// <summary>
  /// The current simulation time.
  /// </summary>
  /// <remarks>
  /// This is only valid if the first VPU was started and a simulation step is in progress.
  /// </remarks>
  public SimulationTime CurrentSimulationTime { get; set; } = SimulationTime.NoTime;

  public IProcessJob ProcessJob { get; }

  public SimulationContext(IApplicationEnvironment environment,
                           IExecutableApplication executable,
                           GlobalSimulationData globalSimulationData,
                           SimPriorityQueue priorityQueue)
  {
    BusCommunicationMaster = VpuManagerComponent.BusCommunication.CreateBusCommunicationMaster(executable);
    PortCommunicationMaster = VpuManagerComponent.PortCommunication.CreatePortCommunicationMaster(executable);
    GlobalSimulationData = globalSimulationData;
    this.priorityQueue = priorityQueue;

    // ProcessJob is created only on Windows and stays null elsewhere, so callers must use
    // null-conditional access.
    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
    {
      ProcessJob = SimulatorProcessFactory.Instance.CreateJob();
    }

    // One log file per user, for example "alice.hostprocesses.log" inside the log directory.
    string logFile = Path.Combine(environment.LogDirectory.FullPath, GeneralSettings.UserName + ".hostprocesses.log");
    LogFile.Start(logFile, true);
  }

  /// <summary>
  /// Called on Start so that no command queued in a previous run stays reachable through the
  /// dictionary and its times do not count as pending.
  /// </summary>
  public void Reset()
  {
    CurrentSimulationTime = SimulationTime.NoTime;
    lock (pendingSimCommands)
    {
      pendingSimCommands.Clear();
    }
  }

  /// <summary>
  /// Removes the SimCmd with the given triggerTime from the internal queue.
  /// </summary>
  public void RemoveSimCommand(SimulationTime triggerTime)
  {
    // Created due to bug 701917 to prevent exception while removing element from the queue while unhcibernating the application
    lock (pendingSimCommands)
    {
      pendingSimCommands.Remove(triggerTime);
    }
  }

  /// <summary>
  /// Inserts a new SimCmd with the given triggerTime into the internal queue.
  /// </summary>
  public void AddSimCommand(SimulationTime triggerTime)
  {
    ThrowIfInvalid(triggerTime);

    lock (pendingSimCommands)
    {
      // One pending command per trigger time; a second request for a time already queued reuses
      // it, so the priority queue never holds two commands with the same time.
      if (!pendingSimCommands.TryGetValue(triggerTime, out VpuSimCommand? simCommand))
      {
        simCommand = new VpuSimCommand(triggerTime, this);
        pendingSimCommands.Add(triggerTime, simCommand);
        priorityQueue.Enqueue(simCommand);
      }
    }
  }

  public void UpdateNextStepTrigger(SimulationTime triggerTime, GenericVpu stepTriggerVpu)
  {
    ThrowIfInvalid(triggerTime);

    // A VPU points at no more than one step command, so a changed trigger time must first detach
    // it from the old command before it is attached to the new one.
    if (stepTriggerVpu.NextStepSimCommand != null)
    {
      VpuSimCommand oldSimCommand = stepTriggerVpu.NextStepSimCommand;
      // Returning here keeps the VPU registered once; re-adding it would register a duplicate step
      // trigger on the same command.
      if (oldSimCommand.Priority.TriggerTime == triggerTime)
      {
        //Same trigger time, nothing to do
        return;
      }

      //Different trigger time, remove old one
      oldSimCommand.RemoveStepTrigger(stepTriggerVpu);
      stepTriggerVpu.NextStepSimCommand = null;
    }

    // The lock covers only the lookup, create and enqueue, so two callers asking for the same new
    // time still end with a single queued command.
    lock (pendingSimCommands)
    {
      //is there already a SimCommand with that trigger time?
      if (pendingSimCommands.TryGetValue(triggerTime, out VpuSimCommand? newSimCommand))
      {
        //Yes, just add the step trigger
        newSimCommand.AddStepTrigger(stepTriggerVpu);
        stepTriggerVpu.NextStepSimCommand = newSimCommand;
      }
      else
      {
        //no, create a new SimCommand
        newSimCommand = new VpuSimCommand(triggerTime, this, stepTriggerVpu, StepFlags.StepTrigger);
        stepTriggerVpu.NextStepSimCommand = newSimCommand;
        pendingSimCommands.Add(triggerTime, newSimCommand);
        priorityQueue.Enqueue(newSimCommand);
      }
    }
  }

  public void AddBusTrigger(SimulationTime triggerTime, GenericVpu busTriggerVpu)
  {
    ThrowIfInvalid(triggerTime);

    // A bus trigger at the VPU's own next step time joins that command without taking the lock or
    // touching the dictionary.
    if (busTriggerVpu.NextStepSimCommand != null)
    {
      VpuSimCommand nextStepSimCommand = busTriggerVpu.NextStepSimCommand;
      if (nextStepSimCommand.Priority.TriggerTime == triggerTime)
      {
        //Same trigger time, just add the bus trigger
        nextStepSimCommand.AddBusTrigger(busTriggerVpu);
        return;
      }
    }

    lock (pendingSimCommands)
    {
      //is there already a SimCommand with that trigger time?
      if (pendingSimCommands.TryGetValue(triggerTime, out VpuSimCommand? newSimCommand))
      {
        //Yes, just add the bus trigger
        newSimCommand.AddBusTrigger(busTriggerVpu);
      }
      else
      {
        //no, create a new SimCommand
        newSimCommand = new VpuSimCommand(triggerTime, this, busTriggerVpu, StepFlags.BusTrigger);

        //do not set it as NextStepSimCommand, as has a bus trigger only
        pendingSimCommands.Add(triggerTime, newSimCommand);
        priorityQueue.Enqueue(newSimCommand);
      }
    }
  }

  private void ThrowIfInvalid(SimulationTime triggerTime)
  {
    // Any trigger strictly after the current time passes at once; the checks below only run for
    // times at or before it, so the NoTime check must stay ahead of the rewind check.
    if (triggerTime > CurrentSimulationTime)
    {
      return;
    }

    if (triggerTime.IsNoTime)
    {
      var message = LogHelper.SubmitMessage(new CannotTriggerAtInvalidTimeMessage());
      throw new VeosCoreException(message);
    }

    if (triggerTime < CurrentSimulationTime)
    {
      var message = LogHelper.SubmitMessage(new CannotRewindMessage());
      throw new VeosCoreException(message);
    }

    if (triggerTime == CurrentSimulationTime)
    {
      var message = LogHelper.SubmitMessage(new SimulationStepToSmallMessage());
      throw new VeosCoreException(message);
    }
  }

  #region Fields

  /// <summary>
  /// Keyed by trigger time; every entry here has also been enqueued once in priorityQueue.
  /// </summary>
  private readonly Dictionary<SimulationTime, VpuSimCommand> pendingSimCommands = [];

  private readonly SimPriorityQueue priorityQueue;

  #endregion
}
