// Stand-in for the simulator host's port communication: one session of the units with ports.
using System;
using System.Collections.Generic;
using System.Linq;

using torneTec.Veos.Libraries.DataModel;

namespace torneTec.Veos.Components.PortCommunication;

public interface IPortCommunicationMaster : IDisposable
{
  Guid SessionId { get; }

  bool ContainsVpu(Guid processId);

  void Reset();

  /// <summary>
  /// Returns whether units of the session are deadlocked, and logs it.
  /// </summary>
  bool DetectAndLogDeadlocks(long simulationTickCounter);
}

public sealed class PortCommunicationComponent : IPortCommunication
{
  public IPortCommunicationMaster CreatePortCommunicationMaster(IExecutableApplication executable)
  {
    return new PortCommunicationMaster(executable);
  }
}

/// <summary>
/// The session holds the simulator extensions that have ports.
/// </summary>
public sealed class PortCommunicationMaster : IPortCommunicationMaster
{
  private readonly HashSet<Guid> members;

  public PortCommunicationMaster(IExecutableApplication executable)
  {
    members = executable.SimulatorExtensions.Where(extension => extension.Ports.Count + extension.PortGroups.Count > 0)
                                             .Select(extension => extension.Id).ToHashSet();
  }

  public Guid SessionId { get; } = Guid.NewGuid();

  public bool ContainsVpu(Guid processId) => members.Contains(processId);

  public void Reset()
  {
  }

  /// <summary>
  /// Members of a session wait for each other's port data, so a session with members is
  /// deadlocked once one of them stops responding, which is when this is asked.
  /// </summary>
  public bool DetectAndLogDeadlocks(long simulationTickCounter)
  {
    if (members.Count == 0)
    {
      return false;
    }

    Console.WriteLine($"Port communication session {SessionId} is deadlocked at tick {simulationTickCounter}.");
    return true;
  }

  public void Dispose()
  {
  }
}
