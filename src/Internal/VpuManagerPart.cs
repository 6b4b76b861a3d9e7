/*
 * Creates a new SimulationSystem on every call and passes all arguments through unchanged. Nothing
 * is cached, so each system gets its own context, VPUs, detector and log file.
 */
using torneTec.Veos.Libraries.DataModel;
using torneTec.Veos.Libraries.SimulationCore;
using torneTec.Veos.Libraries.SimulationCore.Config;
using torneTec.Veos.Libraries.SimulationCore.Memory;
using torneTec.Veos.Libraries.SimulationCore.SimCommands;

namespace torneTec.Veos.Components.VpuManager.Internal;

internal sealed class VpuManagerPart : IVpuManager
{
  public ISimulationSystem CreateSimulationSystem(IExecutableApplication executableApplicationDataModel,
                                                  GlobalSimulationData globalSimulationData,
                                                  SimPriorityQueue priorityQueue,
                                                  LoggingSettings loggingSettings)
  {
    return new SimulationSystem(executableApplicationDataModel, globalSimulationData, priorityQueue, loggingSettings);
  }
}
