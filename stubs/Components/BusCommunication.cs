// Stand-in for the simulator host's bus communication: it keeps the connected units and
// delivers bus events that the host requests for a unit at a time.
using System;
using System.Collections.Generic;
using System.Linq;

using torneTec.Veos.Libraries.DataModel;
using torneTec.Veos.Libraries.SimulationCore.Timers;

namespace torneTec.Veos.Components.BusCommunication;

/// <summary>
/// A unit that takes part in bus communication.
/// </summary>
public interface IBusApplicationProcess
{
  string ProcessId { get; }

  void RequestBusTrigger(SimulationTime triggerTime);
}

public interface IBusCommunicationMaster : IDisposable
{
  string ModelFilePath { get; }

  void Reset();

  void ConnectBusEvent(IBusApplicationProcess process);

  void DisconnectBusEvent();

  void PreStep(SimulationTime simulationTime);

  /// <summary>
  /// Returns the next time at which the bus needs a global step, or NoTime.
  /// </summary>
  SimulationTime PostStep(SimulationTime simulationTime);
}

public sealed class BusCommunicationComponent : IBusCommunication
{
  /// <summary>
  /// The master of the last executable application.
  /// </summary>
  public BusCommunicationMaster Master { get; private set; }

  public IBusCommunicationMaster CreateBusCommunicationMaster(IExecutableApplication executable)
  {
    return Master = new BusCommunicationMaster();
  }
}

public sealed class BusCommunicationMaster : IBusCommunicationMaster
{
  private readonly List<IBusApplicationProcess> connectedProcesses = new();
  private readonly List<(string ProcessId, SimulationTime Time)> requestedEvents = new();

  /// <summary>
  /// No bus communication model is written here.
  /// </summary>
  public string ModelFilePath => string.Empty;

  /// <summary>
  /// Requests a bus event for the connected unit with the given process id; it is delivered to
  /// the unit at the end of the next step.
  /// </summary>
  public void RequestBusEvent(string processId, SimulationTime time)
  {
    lock (connectedProcesses)
    {
      requestedEvents.Add((processId, time));
    }
  }

  public void Reset()
  {
    lock (connectedProcesses)
    {
      requestedEvents.Clear();
    }
  }

  public void ConnectBusEvent(IBusApplicationProcess process)
  {
    lock (connectedProcesses)
    {
      connectedProcesses.Add(process);
    }
  }

  public void DisconnectBusEvent()
  {
    lock (connectedProcesses)
    {
      connectedProcesses.Clear();
    }
  }

  public void PreStep(SimulationTime simulationTime)
  {
  }

  public SimulationTime PostStep(SimulationTime simulationTime)
  {
    List<(IBusApplicationProcess Process, SimulationTime Time)> deliveries;
    lock (connectedProcesses)
    {
      deliveries = requestedEvents.Join(connectedProcesses, request => request.ProcessId, process => process.ProcessId,
                                        (request, process) => (process, request.Time)).ToList();
      requestedEvents.Clear();
    }

    deliveries.ForEach(delivery => delivery.Process.RequestBusTrigger(delivery.Time));
    return SimulationTime.NoTime;
  }

  public void Dispose()
  {
    DisconnectBusEvent();
  }
}
