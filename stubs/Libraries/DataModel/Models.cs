// Stand-in for the simulator host's data model: plain classes that an executable application's
// JSON file is loaded into (property names as here, in any case; enums by name).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace torneTec.Veos.Libraries.DataModel;

/// <summary>
/// A value that may be missing; missing from the JSON file, it has no value.
/// </summary>
[JsonConverter(typeof(SimulationObjectNullableConverter))]
public readonly struct SimulationObjectNullable<T> : ISimulationObjectNullable<T>
  where T : class
{
  public SimulationObjectNullable(T value)
  {
    Value = value;
  }

  public T Value { get; }

  public bool HasValue => Value != null;
}

public sealed class ExecutableApplicationModel : IExecutableApplication
{
  public Guid Id { get; set; }

  public string Name { get; set; } = string.Empty;

  public MetaDataModel MetaData { get; set; } = new();

  public IReadOnlyList<ApplicationProcessModel> ApplicationProcesses { get; set; } = [];

  public IReadOnlyList<TargetMachineModel> TargetMachines { get; set; } = [];

  public IReadOnlyList<SimulatorExtensionModel> SimulatorExtensions { get; set; } = [];

  public static ExecutableApplicationModel Load(string path)
  {
    var options = new JsonSerializerOptions
    {
      PropertyNameCaseInsensitive = true,
      Converters = { new JsonStringEnumConverter(), new ExtensionElementConverter() }
    };
    return JsonSerializer.Deserialize<ExecutableApplicationModel>(File.ReadAllText(path), options);
  }
}

public sealed class MetaDataModel
{
  public string Author { get; set; } = string.Empty;

  public string Description { get; set; } = string.Empty;

  /// <summary>
  /// In UTC, for example "2026-01-31T12:00:00Z".
  /// </summary>
  public DateTime CreationDateTimeUtc { get; set; } = DateTime.UnixEpoch;
}

public sealed class RuntimeConfigurationModel
{
  public double Drift { get; set; }

  /// <summary>
  /// In seconds.
  /// </summary>
  public double Offset { get; set; }
}

public abstract class SimulationUnitModel : ISimulationUnit
{
  public Guid Id { get; set; }

  public string Name { get; set; } = string.Empty;

  /// <summary>
  /// The name with every character that is not a letter, digit or '-' replaced by '_'.
  /// </summary>
  public string FileSystemIdentifier => string.Concat(Name.Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '_'));

  public MetaDataModel MetaData { get; set; } = new();

  public SimulationObjectNullable<RuntimeConfigurationModel> RuntimeConfiguration { get; set; }
}

public sealed class ApplicationProcessModel : SimulationUnitModel, IApplicationProcess
{
  public ApplicationProcessKind ApplicationProcessKind { get; set; }

  public TargetSimulationModuleModel TargetSimulationModule { get; set; } = new();

  public TargetSoftwareModel TargetSoftware { get; set; } = new();

  public ExperimentationConfigurationModel ExperimentConfiguration { get; set; } = new();

  public FileReferencesModel FileReferences { get; set; } = new();

  public bool CodeCoverageSupported { get; set; }

  public uint ModelConfigurationId { get; set; }

  public IReadOnlyList<BusConnectorModel> BusConnectors { get; set; } = [];
}

public sealed class TargetSimulationModuleModel
{
  public InstructionSetArchitecture InstructionSetArchitecture { get; set; }

  public OsType OsType { get; set; }

  public string CompilerName { get; set; } = string.Empty;

  public string TargetBoard { get; set; } = string.Empty;
}

public sealed class TargetSoftwareModel
{
  /// <summary>
  /// In seconds.
  /// </summary>
  public double BaseStepSize { get; set; }
}

public sealed class ExperimentationConfigurationModel : IExperimentationConfiguration
{
  public SimulationObjectNullable<ServiceModel> BusAccessService { get; set; }

  public SimulationObjectNullable<ServiceModel> BypassService { get; set; }

  public SimulationObjectNullable<ServiceModel> DsAnimationService { get; set; }

  public SimulationObjectNullable<ServiceModel> DsDaqService { get; set; }

  public SimulationObjectNullable<ServiceModel> DsModelAccessService { get; set; }

  public SimulationObjectNullable<ServiceModel> RttService { get; set; }

  public SimulationObjectNullable<ServiceModel> XcpService { get; set; }
}

/// <summary>
/// A service of an application process, with the settings of every kind of service.
/// </summary>
public sealed class ServiceModel : IBypassService, IDsModelAccessService, IXcpService
{
  public bool Enabled { get; set; }

  public uint BypassAddressExtension { get; set; }

  public ushort BypassServicePort { get; set; }

  public uint NumberOfCosimulationParticipants { get; set; }

  public bool ServiceIsExternal { get; set; }

  public int TcpPort { get; set; }

  public IReadOnlyList<MemorySegmentModel> MemorySegments { get; set; } = [];

  public bool EnableTensorFlow { get; set; }

  /// <summary>
  /// In seconds.
  /// </summary>
  public double RttBaseStepSize { get; set; }
}

public sealed class MemorySegmentModel
{
  public int ContinuousNumber { get; set; }

  public ulong StartAddress { get; set; }

  public ulong SizeInBytes { get; set; }
}

public sealed class FileReferencesModel
{
  public FileReferenceModel DownloadFile { get; set; } = new();

  public IReadOnlyList<FileReferenceModel> CustomDownloadFiles { get; set; } = [];

  public SimulationObjectNullable<FileReferenceModel> CodeCoverageFile { get; set; }

  public SimulationObjectNullable<FileReferenceModel> DebugSymbolFile { get; set; }

  public SimulationObjectNullable<FileReferenceModel> SymbolTableFile { get; set; }

  public IReadOnlyList<FileReferenceModel> VariableDescriptions { get; set; } = [];

  public IReadOnlyList<FileReferenceModel> MachineApplicationFiles { get; set; } = [];

  public IReadOnlyList<FileReferenceModel> ResourceFiles { get; set; } = [];
}

public sealed class FileReferenceModel : IFileReference
{
  public string FullName { get; set; } = string.Empty;

  public string DirectoryName => Path.GetDirectoryName(FullName) ?? string.Empty;

  public FileType FileType { get; set; }

  public SimulationObjectNullable<string> Checksum { get; set; } = new(string.Empty);
}

public sealed class TargetMachineModel : SimulationUnitModel, ITargetMachine
{
  /// <summary>
  /// In seconds.
  /// </summary>
  public double StepSize { get; set; }

  public FileReferencesModel FileReferences { get; set; } = new();

  public HypervisorConnectionSettingsModel HypervisorConnectionSettings { get; set; } = new();

  public uint MemorySize { get; set; }

  public uint NumberOfCpuCores { get; set; }
}

public sealed class HypervisorConnectionSettingsModel
{
  public ConnectionType ConnectionType { get; set; }

  /// <summary>
  /// Null when the machine has no MAC range.
  /// </summary>
  public IReadOnlyList<byte> MacRange { get; set; }
}

public sealed class SimulatorExtensionModel : SimulationUnitModel, ISimulatorExtension
{
  /// <summary>
  /// In seconds.
  /// </summary>
  public double? StepSize { get; set; }

  public string ExtensionType { get; set; } = string.Empty;

  public FileReferencesModel FileReferences { get; set; } = new();

  public SimulationObjectNullable<IExtensionElement> ExtensionData { get; set; }

  public IReadOnlyList<SignalContainerModel> Ports { get; set; } = [];

  public IReadOnlyList<PortGroupModel> PortGroups { get; set; } = [];

  public IReadOnlyList<BusConnectorModel> BusConnectors { get; set; } = [];
}

public sealed class BusConnectorModel : IBusConnector
{
  public string Name { get; set; } = string.Empty;

  public BusProtocol Protocol { get; set; }

  public SimulationObjectNullable<IExtensionElement> ExtensionData { get; set; }
}

public sealed class PortGroupModel : IPortGroup
{
  public string Name { get; set; } = string.Empty;

  public IReadOnlyList<SignalContainerModel> Ports { get; set; } = [];

  public IReadOnlyList<PortGroupModel> PortGroups { get; set; } = [];
}

/// <summary>
/// A port or a signal group.
/// </summary>
public sealed class SignalContainerModel : IPort, ISignalGroup
{
  public string Name { get; set; } = string.Empty;

  public IReadOnlyList<SignalModel> InSignals { get; set; } = [];

  public IReadOnlyList<SignalModel> OutSignals { get; set; } = [];

  public IReadOnlyList<SignalContainerModel> SignalGroups { get; set; } = [];
}

public sealed class SignalModel : IInSignal, IOutSignal
{
  public string Name { get; set; } = string.Empty;

  public uint AccessIndex { get; set; }

  public SimulationObjectNullable<IExtensionElement> ExtensionData { get; set; }
}

public sealed record ExtensionPrimitiveModel(IConvertible Value) : IExtensionPrimitive;

public sealed record ExtensionListModel(IEnumerable<IExtensionElement> Values) : IExtensionDataList;

public sealed record ExtensionDictionaryModel(IEnumerable<KeyValuePair<string, IExtensionElement>> Values) : IExtensionDataDictionary;

/// <summary>
/// Reads a value of SimulationObjectNullable from the value itself, or from null.
/// </summary>
internal sealed class SimulationObjectNullableConverter : JsonConverterFactory
{
  public override bool CanConvert(Type typeToConvert) => typeToConvert.IsGenericType && typeToConvert.GetGenericTypeDefinition() == typeof(SimulationObjectNullable<>);

  public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
  {
    return (JsonConverter)Activator.CreateInstance(typeof(Converter<>).MakeGenericType(typeToConvert.GetGenericArguments()));
  }

  private sealed class Converter<T> : JsonConverter<SimulationObjectNullable<T>>
    where T : class
  {
    public override SimulationObjectNullable<T> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
      return new SimulationObjectNullable<T>(JsonSerializer.Deserialize<T>(ref reader, options));
    }

    public override void Write(Utf8JsonWriter writer, SimulationObjectNullable<T> value, JsonSerializerOptions options)
    {
      throw new NotSupportedException();
    }
  }
}

/// <summary>
/// Reads extension data: a JSON array is a list, an object a dictionary, anything else a primitive.
/// </summary>
internal sealed class ExtensionElementConverter : JsonConverter<IExtensionElement>
{
  public override IExtensionElement Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
  {
    return ToElement(JsonElement.ParseValue(ref reader));
  }

  public override void Write(Utf8JsonWriter writer, IExtensionElement value, JsonSerializerOptions options)
  {
    throw new NotSupportedException();
  }

  private static IExtensionElement ToElement(JsonElement json) => json.ValueKind switch
  {
    JsonValueKind.Array => new ExtensionListModel(json.EnumerateArray().Select(ToElement).ToList()),
    JsonValueKind.Object => new ExtensionDictionaryModel(json.EnumerateObject().Select(property => KeyValuePair.Create(property.Name, ToElement(property.Value))).ToList()),
    JsonValueKind.String => new ExtensionPrimitiveModel(json.GetString()),
    JsonValueKind.Number => new ExtensionPrimitiveModel(json.TryGetInt64(out long integer) ? (IConvertible)integer : json.GetDouble()),
    _ => new ExtensionPrimitiveModel(json.GetBoolean())
  };
}
