/*
 * Checks the LoadData that the VPU manager sends to each host during Load, with one test each for
 * an application process, a target machine and a simulator extension. Each test builds an
 * executable application model and runs PreLoad and then Simulation.Load on a Harness. It then
 * reads the LoadData that ScriptedHostAccess captured for a unit, looked up by its identifier.
 * PreLoad has to come first, and the first test also takes A's host process id from the PreLoad
 * result to inspect that process's environment.
 */
using System.IO;
using System.Linq;

using torneTec.Veos.Contracts.DataContracts;
using torneTec.Veos.Libraries.DataModel;
using torneTec.Veos.Libraries.SimulationCore.Config;

using Xunit;

using static torneTec.Veos.Components.VpuManager.Tests.Harness;

using ConnectionType = torneTec.Veos.Libraries.DataModel.ConnectionType;
using InstructionSetArchitecture = torneTec.Veos.Contracts.DataContracts.InstructionSetArchitecture;

namespace torneTec.Veos.Components.VpuManager.Tests;

public sealed class LoadTests
{
  [Fact]
  public void AnApplicationProcessIsLoadedWithItsServicesAndFiles()
  {
    // A gets every service configured so one load covers each mapping. B stays bare to show what
    // an unconfigured process receives, and C adds only the real-time-testing service to check the
    // numbering across units.
    var a = ProcessUnit("A", 0.001);
    a.ApplicationProcessKind = Libraries.DataModel.ApplicationProcessKind.ElectricalMotorSimulator;
    a.ModelConfigurationId = 4;
    a.CodeCoverageSupported = true;
    // Each bus connector protocol adds its own ModelFlags bit, asserted below together with the
    // EMS bit that comes from the process kind.
    a.BusConnectors = [new BusConnectorModel { Protocol = BusProtocol.Can }, new BusConnectorModel { Protocol = BusProtocol.FlexRay }];
    // The three custom files lie in two folders, and only the distinct folders /u/x and /u/y reach
    // CustomDownloadDirectoryPaths. The .trz entry is the one that becomes the real-time-testing
    // TrzFilePath.
    a.FileReferences = new FileReferencesModel
    {
      DownloadFile = new FileReferenceModel { FullName = "/u/bin/a.so" },
      CustomDownloadFiles = [new FileReferenceModel { FullName = "/u/x/1.so" }, new FileReferenceModel { FullName = "/u/x/2.so" }, new FileReferenceModel { FullName = "/u/y/3.so" }],
      SymbolTableFile = new(new FileReferenceModel { FullName = "/u/a.sym" }),
      VariableDescriptions = [new FileReferenceModel { FullName = "/u/a.a2l" }, new FileReferenceModel { FullName = "/u/a.trz", FileType = FileType.Trz }]
    };
    var services = a.ExperimentConfiguration;
    services.BusAccessService = new(new ServiceModel { Enabled = true });
    services.BypassService = new(new ServiceModel { Enabled = true, BypassAddressExtension = 3, BypassServicePort = 7 });
    services.DsAnimationService = new(new ServiceModel { Enabled = true });
    services.DsDaqService = new(new ServiceModel { Enabled = true });
    services.DsModelAccessService = new(new ServiceModel { Enabled = true, NumberOfCosimulationParticipants = 2 });
    services.RttService = new(new ServiceModel { Enabled = true, RttBaseStepSize = 0.002, EnableTensorFlow = true });
    services.XcpService = new(new ServiceModel { Enabled = true, ServiceIsExternal = true, TcpPort = 5555, MemorySegments = [new MemorySegmentModel { ContinuousNumber = 1, StartAddress = 4096, SizeInBytes = 64 }] });
    var c = ProcessUnit("C", 0.001);
    c.ExperimentConfiguration.RttService = new(new ServiceModel { Enabled = true });
    var application = Application(a, ProcessUnit("B", 0.001), c);
    using var harness = new Harness(application);

    uint processId = harness.PreLoad().ApplicationProcesses[0].ApplicationId;
    harness.Simulation.Load();

    LoadData load = harness.Host.Client("A").LoadData;
    // A step of 0.001 s arrives as 1_000_000 ns, and ApplicationId is the host process id that
    // PreLoad reported.
    Assert.Equal((a.Id.ToString(), "A", application.Id.ToString(), processId, 1_000_000L), (load.ProcessId, load.ProcessName, load.ExecutableApplicationId, load.ApplicationId, load.BaseStepDurationNanos));
    Assert.Equal(Path.Combine(harness.Root, "temp"), load.ApplicationEnvironment.TemporaryDirectory);
    Assert.NotNull(load.BusAccessService);
    ApplicationProcessData data = load.ApplicationProcess;
    Assert.Equal(("/u/bin/a.so", InstructionSetArchitecture.X64, 4u, "/u/a.sym", true), (data.BinaryFilePath, data.InstructionSetArchitecture, data.ModelConfigurationId, data.SymbolTableFilePath, data.IsRestartEnabled));
    Assert.Equal(new[] { "/u/x", "/u/y" }, data.CustomDownloadDirectoryPaths);
    Assert.Equal(ModelFlags.IsEmsModel | ModelFlags.HasBusConnectorForCan | ModelFlags.HasBusConnectorForFlexRay, data.ModelFlags);
    // CodeCoverageSupported yields a CodeCoverage object, but with no MonSym file configured its
    // path stays null.
    Assert.Null(data.CodeCoverage.MonSymFilePath);
    Assert.Equal((3u, 7u), (data.BypassService.AddressExtension, data.BypassService.ServicePort));
    // A, B and C give an application count of 3, and A as the first unit gets index 1; animation,
    // DAQ and model access are numbered the same way.
    Assert.Equal((3u, 1u), (data.AnimationService.ApplicationCount, data.AnimationService.ApplicationIndex));
    Assert.Equal((3u, 1u), (data.DsDaqService.ApplicationCount, data.DsDaqService.ApplicationIndex));
    Assert.Equal((2u, 3u, 1u), (data.ModelAccess.CoSimulationParticipantsCount, data.ModelAccess.ApplicationCount, data.ModelAccess.ApplicationIndex));
    // RttBaseStepSize 0.002 s becomes 2_000_000 ns, separate from the 1 ms base step of the
    // process.
    Assert.Equal((2u, 1u, 2_000_000L, false, "/u/a.trz", true), (data.RttService.ApplicationCount, data.RttService.ApplicationIndex, data.RttService.BaseStepDurationNanos, data.RttService.OnlyInThisNode, data.RttService.TrzFilePath, data.RttService.EnableTensorFlow));
    Assert.Equal(5555, data.XcpService.TcpPort);
    Assert.Equal((1u, 4096ul, 64ul), (data.XcpService.MemorySegments[0].Number, data.XcpService.MemorySegments[0].StartAddress, data.XcpService.MemorySegments[0].SizeInBytes));
    // The real-time-testing numbering counts only such processes: B has none, C is the second.
    Assert.Equal((2u, 2u), (harness.Host.Client("C").LoadData.ApplicationProcess.RttService.ApplicationCount, harness.Host.Client("C").LoadData.ApplicationProcess.RttService.ApplicationIndex));
    ApplicationProcessData plain = harness.Host.Client("B").LoadData.ApplicationProcess;
    // A process without configured services gets null service data rather than disabled objects,
    // while its string fields below are empty rather than null.
    Assert.True(plain.AnimationService == null && plain.BypassService == null && plain.CodeCoverage == null && plain.DsDaqService == null && plain.ModelAccess == null && plain.RttService == null && plain.XcpService == null);
    Assert.Equal(("", ""), (plain.SymbolTableFilePath, plain.PortCommunicationSessionId));
    Assert.Null(harness.Host.Client("B").LoadData.BusAccessService);
    // On Linux the host process searches the unit's folders first.
    string environment = File.ReadAllText($"/proc/{processId}/environ");
    // Prefixing one NUL lets the check match the first entry too and keeps it from matching the
    // tail of a longer variable name. The path lists the download file's folder first, then the
    // custom folders in order.
    Assert.Contains("\0LD_LIBRARY_PATH=/u/bin:/u/x:/u/y", "\0" + environment);
  }

  [Fact]
  public void ATargetMachineIsLoadedWithItsConnectionAndMachineData()
  {
    // M uses a MAC connection with a six-byte range and one image file, while R switches to RACI
    // and has its file list set to null.
    var mac = MachineUnit("M", 0.05);
    mac.MemorySize = 512;
    mac.NumberOfCpuCores = 2;
    mac.HypervisorConnectionSettings = new HypervisorConnectionSettingsModel { ConnectionType = ConnectionType.MAC, MacRange = [2, 0, 0, 0, 0, 1] };
    mac.FileReferences.MachineApplicationFiles = [new FileReferenceModel { FullName = "/vm/a.img" }];
    var raci = MachineUnit("R", 0.05);
    raci.HypervisorConnectionSettings.ConnectionType = ConnectionType.RACI;
    raci.FileReferences.MachineApplicationFiles = null;
    // The settings action passed to the harness turns the bus access manager off, which is why M
    // gets no BusAccessService below.
    using var harness = new Harness(Application(mac, raci), () => LocalSettings.IsBusAccessManagerEnabled = false);

    harness.PreLoad();
    harness.Simulation.Load();

    LoadData load = harness.Host.Client("M").LoadData;
    // The step of 0.05 s arrives as 50_000_000 ns.
    Assert.Equal(50_000_000, load.BaseStepDurationNanos);
    Assert.Null(load.BusAccessService);
    TargetMachineData machine = load.TargetMachine;
    // The data model's MAC and RACI values map onto the contract's Mac and Raci.
    Assert.Equal((Contracts.DataContracts.ConnectionType.Mac, 512u, 2u), (machine.ConnectionType, machine.MemorySizeInMegaBytes, machine.NumberOfCpuCores));
    Assert.Equal(new byte[] { 2, 0, 0, 0, 0, 1 }, machine.MacRange.Value.ToByteArray());
    Assert.Equal(new[] { "/vm/a.img" }, machine.ApplicationFilePaths);
    TargetMachineData other = harness.Host.Client("R").LoadData.TargetMachine;
    Assert.Equal(Contracts.DataContracts.ConnectionType.Raci, other.ConnectionType);
    Assert.Null(other.MacRange);
    // A null file list arrives as an empty list, and a RACI machine has a null MacRange.
    Assert.Empty(other.ApplicationFilePaths);
  }

  [Fact]
  public void ASimulatorExtensionIsLoadedWithItsSignalsAndExtensionData()
  {
    // The model is loaded from JSON so the test covers ports, port groups, signal groups and
    // free-form extensionData as read from a file. The file is deleted right after
    // ExecutableApplicationModel.Load, so nothing later may read it.
    string file = Path.GetTempFileName();
    File.WriteAllText(file, """
      {
        "id": "6f1c2a9e-3b7d-4c55-9a10-2d8e4f6b1c01",
        "simulatorExtensions": [ {
          "id": "0b6a4d1e-7f3c-4e2a-8d5b-1a2b3c4d5e04", "name": "E", "extensionType": "Plant", "stepSize": 0.025,
          "fileReferences": { "resourceFiles": [ { "fullName": "/r/table.csv" } ] },
          "extensionData": { "solver": "euler", "gain": 1.5, "flags": [ 7, true ] },
          "busConnectors": [ { "name": "CAN1", "extensionData": "fd" }, { "name": "LIN1" } ],
          "ports": [ {
            "name": "P",
            "inSignals": [ { "name": "In", "accessIndex": 0, "extensionData": { "unit": "V" } } ],
            "signalGroups": [ { "name": "G", "outSignals": [ { "name": "Out", "accessIndex": 1 } ] } ]
          } ],
          "portGroups": [ { "name": "PG", "ports": [ { "name": "Q", "inSignals": [ { "name": "Deep", "accessIndex": 2 } ] } ] } ]
        } ]
      }
      """);
    ExecutableApplicationModel application = ExecutableApplicationModel.Load(file);
    File.Delete(file);
    using var harness = new Harness(application);

    harness.PreLoad();
    harness.Simulation.Load();

    LoadData load = harness.Host.Client("E").LoadData;
    SimulatorExtensionData extension = load.SimulatorExtension;
    // The extension's 0.025 s step appears as 25_000_000 ns inside SimulatorExtensionData, while
    // the LoadData base step stays 0. extensionType supplies the Identifier and the name of the
    // binary.
    Assert.Equal(("Plant", 25_000_000L, 0L), (extension.Identifier, extension.BaseStepDurationNanos, load.BaseStepDurationNanos));
    Assert.EndsWith("Plant.so", extension.BinaryFilePath);
    Assert.Equal(new[] { "/r/table.csv" }, extension.ResourceFiles);
    // Signals are keyed by accessIndex and named by their path: port/signal for In,
    // port/group/signal for Out, and portGroup/port/signal for Deep. Ordering the text makes the
    // check independent of the map's enumeration order.
    Assert.Equal(new[] { "0=P/In", "2=PG/Q/Deep" }, extension.InputSignals.Select(signal => $"{signal.Key}={signal.Value}").OrderBy(text => text));
    Assert.Equal("P/G/Out", Assert.Single(extension.OutputSignals).Value);
    Assert.Equal("V", extension.InputSignalsExtensionData["P/In"].Map.Map["unit"].Primitive.StringValue);
    // LIN1 has no extensionData, and the predicate picks out only CAN1, whose string arrives as a
    // primitive.
    Assert.Equal("fd", Assert.Single(extension.BusControllersExtensionData, data => data.Key == "CAN1").Value.Primitive.StringValue);
    // JSON values turn into Map, List and Primitive nodes; the integer 7 is read as a 64-bit
    // IntValue and 1.5 as a FloatValue.
    var data = extension.ExtensionData.Map.Map;
    Assert.Equal(("euler", 1.5, 7L, true), (data["solver"].Primitive.StringValue, data["gain"].Primitive.FloatValue, data["flags"].List.List[0].Primitive.IntValue, data["flags"].List.List[1].Primitive.BoolValue));
    // Having ports gives the extension a port communication session, so its id is not empty,
    // unlike B's in the first test.
    Assert.NotEqual("", extension.PortCommunicationSessionId);
  }
}
