// Stand-in for the simulator host's data model: the executable application and its units, as
// interfaces over the plain classes in Models.cs.
using System;
using System.Collections.Generic;

namespace torneTec.Veos.Libraries.DataModel;

public enum ApplicationProcessKind
{
  XcpServer = 1,
  ElectricalMotorSimulator
}

/// <summary>
/// IntelX86 is another name of x86.
/// </summary>
public enum InstructionSetArchitecture
{
  x86 = 1,
  x64,
  IntelX86 = x86
}

public enum OsType
{
  Windows,
  Linux
}

public enum ConnectionType
{
  Digital = 1,
  Bitmap,
  MAC,
  RACI
}

public enum BusProtocol
{
  Can = 1,
  FlexRay
}

public enum FileType
{
  Trz = 1
}

public interface ISimulationObject
{
}

public interface ISimulationObjectReference<out T>
{
  T Value { get; }

  bool HasValue { get; }
}

public interface ISimulationObjectNullable<out T> : ISimulationObjectReference<T>
{
}

public interface IExecutableApplication
{
  Guid Id { get; }

  string Name { get; }

  MetaDataModel MetaData { get; }

  IReadOnlyList<ApplicationProcessModel> ApplicationProcesses { get; }

  IReadOnlyList<TargetMachineModel> TargetMachines { get; }

  IReadOnlyList<SimulatorExtensionModel> SimulatorExtensions { get; }
}

/// <summary>
/// What every unit of an executable application has.
/// </summary>
public interface ISimulationUnit
{
  Guid Id { get; }

  string Name { get; }

  string FileSystemIdentifier { get; }

  MetaDataModel MetaData { get; }

  SimulationObjectNullable<RuntimeConfigurationModel> RuntimeConfiguration { get; }
}

public interface IApplicationProcess : ISimulationUnit, IBusConnectorContainer
{
  ApplicationProcessKind ApplicationProcessKind { get; }

  TargetSimulationModuleModel TargetSimulationModule { get; }

  TargetSoftwareModel TargetSoftware { get; }

  ExperimentationConfigurationModel ExperimentConfiguration { get; }

  FileReferencesModel FileReferences { get; }

  bool CodeCoverageSupported { get; }

  uint ModelConfigurationId { get; }
}

public interface ITargetMachine : ISimulationUnit
{
  double StepSize { get; }

  FileReferencesModel FileReferences { get; }

  HypervisorConnectionSettingsModel HypervisorConnectionSettings { get; }

  uint MemorySize { get; }

  uint NumberOfCpuCores { get; }
}

public interface ISimulatorExtension : ISimulationUnit, IPortContainer, IBusConnectorContainer
{
  /// <summary>
  /// Null when the extension has no step size.
  /// </summary>
  double? StepSize { get; }

  string ExtensionType { get; }

  FileReferencesModel FileReferences { get; }

  SimulationObjectNullable<IExtensionElement> ExtensionData { get; }
}

public interface IExperimentationConfiguration
{
  SimulationObjectNullable<ServiceModel> BusAccessService { get; }

  SimulationObjectNullable<ServiceModel> BypassService { get; }

  SimulationObjectNullable<ServiceModel> DsAnimationService { get; }

  SimulationObjectNullable<ServiceModel> DsDaqService { get; }

  SimulationObjectNullable<ServiceModel> DsModelAccessService { get; }

  SimulationObjectNullable<ServiceModel> RttService { get; }

  SimulationObjectNullable<ServiceModel> XcpService { get; }
}

public interface ISmartService
{
  bool Enabled { get; }
}

public interface IBypassService : ISmartService
{
  uint BypassAddressExtension { get; }

  ushort BypassServicePort { get; }
}

public interface IDsModelAccessService : ISmartService
{
  uint NumberOfCosimulationParticipants { get; }
}

public interface IXcpService : ISmartService
{
  bool ServiceIsExternal { get; }

  int TcpPort { get; }

  IReadOnlyList<MemorySegmentModel> MemorySegments { get; }
}

public interface IFileReference
{
  string FullName { get; }

  FileType FileType { get; }
}

public interface IBusConnectorContainer
{
  IReadOnlyList<BusConnectorModel> BusConnectors { get; }
}

public interface IBusConnector
{
  string Name { get; }

  BusProtocol Protocol { get; }

  SimulationObjectNullable<IExtensionElement> ExtensionData { get; }
}

public interface IPortContainer
{
  IReadOnlyList<SignalContainerModel> Ports { get; }

  IReadOnlyList<PortGroupModel> PortGroups { get; }
}

public interface IPortGroup : IPortContainer
{
  string Name { get; }
}

public interface ISignalContainer
{
  IReadOnlyList<SignalModel> InSignals { get; }

  IReadOnlyList<SignalModel> OutSignals { get; }

  IReadOnlyList<SignalContainerModel> SignalGroups { get; }
}

public interface IPort : ISignalContainer
{
  string Name { get; }
}

public interface ISignalGroup : ISignalContainer
{
  string Name { get; }
}

public interface ISignal
{
  string Name { get; }

  uint AccessIndex { get; }

  SimulationObjectNullable<IExtensionElement> ExtensionData { get; }
}

public interface IInSignal : ISignal
{
}

public interface IOutSignal : ISignal
{
}

/// <summary>
/// A value of extension data: a primitive, a list or a dictionary.
/// </summary>
public interface IExtensionElement : ISimulationObject
{
}

public interface IExtensionPrimitive : IExtensionElement
{
  IConvertible Value { get; }
}

public interface IExtensionDataList : IExtensionElement
{
  IEnumerable<IExtensionElement> Values { get; }
}

public interface IExtensionDataDictionary : IExtensionElement
{
  IEnumerable<KeyValuePair<string, IExtensionElement>> Values { get; }
}
