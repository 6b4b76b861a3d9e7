/*
 * Runs an application process in a separate host process and describes it to the rest of the
 * simulator. The constructor turns the application process into three things VpuBase works with:
 * the data-contract record, the load data and the host process name. It also keeps the instruction
 * set architecture, so CreateSimulatorProcess can later pick the matching binaries folder. The
 * record's type and its feature list are derived from which services the experiment configuration
 * has.
 */
using System.Collections.Generic;
using System.Globalization;

using torneTec.Veos.Components.ApplicationCoreServices;
using torneTec.Veos.Contracts.VeosKernel;
using torneTec.Veos.Libraries.DataModel;
using torneTec.Veos.Libraries.SimulationCore;
using torneTec.Veos.Libraries.SimulationCore.Processes;

using Google.Protobuf.WellKnownTypes;


namespace torneTec.Veos.Components.VpuManager.Internal
{
  internal sealed class NormalVpu : VpuBase
  {
    /// <summary>
    /// Shared by process creation and KillAll, so KillAll reaches every host process this class
    /// starts. VpuBase also appends the file system identifier to this name when it reports dump
    /// files.
    /// </summary>
    private const string ProcessNameConstant = "VeosVpuHost";

    private readonly InstructionSetArchitecture architecture;

    public NormalVpu(IApplicationProcess applicationProcess, DomainObjectFactory domainObjectFactory, SimulationContext simulationContext)
      : base(CreateDataContractsApplicationProcess(applicationProcess), domainObjectFactory.CreateLoadData(applicationProcess), ProcessNameConstant, applicationProcess.FileSystemIdentifier, simulationContext)
    {
      architecture = applicationProcess.TargetSimulationModule.InstructionSetArchitecture;
    }

    public override string TypeDisplayName => "VPU";

    protected override System.TimeSpan AbortionTimeout => System.TimeSpan.FromSeconds(1.0);

    public static void KillAll()
    {
      SimulatorProcessFactory.Instance.KillAll(ProcessNameConstant);
    }

    protected override ISimulatorProcess CreateSimulatorProcess(string fileSystemIdentifier)
    {
      var applicationRootDirectory = VpuManagerComponent.ApplicationCoreServices.ApplicationEnvironment.ApplicationRootDirectory;
      // X86 selects the X86 binaries folder, and any other architecture value falls back to the
      // X64 folder.
      var directoryAccess = architecture == InstructionSetArchitecture.X86 ? applicationRootDirectory.X86BinaryFilesFolder : applicationRootDirectory.X64BinaryFilesFolder;
      return SimulatorProcessFactory.Instance.CreateHostProcess(directoryAccess, ProcessNameConstant, fileSystemIdentifier);
    }

    private static ApplicationProcess CreateDataContractsApplicationProcess(IApplicationProcess applicationProcess)
    {
      // Drift and offset are fixed at zero here, and VpuBase.Start reads both to build its step
      // timer. Timestamp.FromDateTime rejects a DateTime whose Kind is not Utc, so the metadata
      // time must be UTC.
      var result = new ApplicationProcess()
      {
        Author = applicationProcess.MetaData.Author,
        CreationDateTimeUtc = Timestamp.FromDateTime(applicationProcess.MetaData.CreationDateTimeUtc),
        Description = applicationProcess.MetaData.Description,
        Drift = 0,
      };

      result.Features.Add(GetFeatures(applicationProcess));

      result.Hash = applicationProcess.FileReferences.DownloadFile.Checksum.Value;
      result.Id = applicationProcess.Id.ToString();
      result.Name = applicationProcess.Name;
      // The file system identifier doubles as the normalized name.
      result.NormalizedName = applicationProcess.FileSystemIdentifier;
      result.OffsetInNanoseconds = 0;
      result.Type = GetApplicationProcessType(applicationProcess);

      return result;
    }

    /// <summary>
    /// Without an XCP service the result is NotifyingMpApp, whatever the kind. With XCP, a bypass
    /// task gives XcpBypass and any other kind gives XcpServer.
    /// </summary>
    private static ApplicationProcessType GetApplicationProcessType(IApplicationProcess applicationProcess)
    {
      var hasXcp = applicationProcess.ExperimentConfiguration.XcpService.HasValue;
      var isBypassTask = applicationProcess.ApplicationProcessKind == ApplicationProcessKind.BypassTask;

      if (!hasXcp)
        return ApplicationProcessType.NotifyingMpApp;

      if (!isBypassTask)
        return ApplicationProcessType.XcpServer;

      return ApplicationProcessType.XcpBypass;
    }

    /// <summary>
    /// Builds key/value pairs in a fixed order. Presence flags are rendered by interpolation as
    /// True or False. Numbers use the invariant culture, so a step size such as 0.001 keeps its
    /// dot. Dependent entries such as ports appear only when their service is present.
    /// </summary>
    private static IEnumerable<ApplicationProcessFeature> GetFeatures(IApplicationProcess applicationProcess)
    {
      List<ApplicationProcessFeature> features = new List<ApplicationProcessFeature>();

      void AddFeature(string key, string value)
      {
        features.Add(new ApplicationProcessFeature { Key = key, Value = value });
      }

      var experimentConfiguration = applicationProcess.ExperimentConfiguration;

      AddFeature("Base Step Size", applicationProcess.TargetSoftware.BaseStepSize.ToString(CultureInfo.InvariantCulture));
      AddFeature("Compiler", applicationProcess.TargetSimulationModule.CompilerName);
      AddFeature("TargetBoard", applicationProcess.TargetSimulationModule.TargetBoard);
      AddFeature("Debug", $"{applicationProcess.FileReferences.DebugSymbolFile.HasValue}");

      AddFeature("Bypassing", $"{experimentConfiguration.BypassService.HasValue}");
      if (experimentConfiguration.BypassService.HasValue)
      {
        AddFeature("Bypassing Port", $"{experimentConfiguration.BypassService.Value.BypassServicePort}");
        AddFeature("Bypassing Address Extension", $"{experimentConfiguration.BypassService.Value.BypassAddressExtension}");
      }

      AddFeature("DSDAQ", $"{experimentConfiguration.DsDaqService.HasValue}");

      AddFeature("MotionService", $"{experimentConfiguration.MotionService.HasValue}");

      AddFeature("RTT", $"{experimentConfiguration.RttService.HasValue}");
      if (experimentConfiguration.RttService.HasValue)
      {
        AddFeature("RTT Base Step Size", experimentConfiguration.RttService.Value.RttBaseStepSize.ToString(CultureInfo.InvariantCulture));
      }

      AddFeature("XCP", $"{experimentConfiguration.XcpService.HasValue}");
      if (experimentConfiguration.XcpService.HasValue)
      {
        AddFeature("XCP Port", $"{experimentConfiguration.XcpService.Value.TcpPort}");
      }

      return features;
    }
  }
}
