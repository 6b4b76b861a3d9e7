// Stand-in for the simulator host's port contracts: the ports that the component requires and
// the one it provides.
using System;

using torneTec.Veos.Components.ApplicationCoreServices.Environment;
using torneTec.Veos.Components.BusCommunication;
using torneTec.Veos.Components.PortCommunication;
using torneTec.Veos.Components.VpuHostAccess;
using torneTec.Veos.Contracts.VeosKernel;
using torneTec.Veos.Libraries.DataModel;
using torneTec.Veos.Libraries.SimulationCore.Config;
using torneTec.Veos.Libraries.SimulationCore.Memory;
using torneTec.Veos.Libraries.SimulationCore.SimCommands;

namespace torneTec.Veos.Components;

public interface IApplicationCoreServices
{
  IApplicationEnvironment ApplicationEnvironment { get; }
}

public interface IBusCommunication
{
  IBusCommunicationMaster CreateBusCommunicationMaster(IExecutableApplication executable);
}

public interface IPortCommunication
{
  IPortCommunicationMaster CreatePortCommunicationMaster(IExecutableApplication executable);
}

public interface IVpuHostAccess
{
  IHostAccessorClient CreateHostAccessorClient(string identifier, IHostAccessorCallbacks callbacks);
}

/// <summary>
/// The port that the unit manager provides: one simulation system per executable application.
/// </summary>
public interface IVpuManager
{
  ISimulationSystem CreateSimulationSystem(IExecutableApplication executableApplicationDataModel,
                                           GlobalSimulationData globalSimulationData,
                                           SimPriorityQueue priorityQueue,
                                           LoggingSettings loggingSettings);
}

/// <summary>
/// The units of one executable application, driven by the host through a simulation.
/// </summary>
public interface ISimulationSystem : IDisposable
{
  ExecutableApplication PreLoad();

  void Load();

  void Start();

  void Pause();

  void Continue();

  void Stop();

  void Unload();

  void Cancel();

  void Terminate();

  void SetOverflowTimeout(OverflowTimeoutData overflowTimeoutData);
}
