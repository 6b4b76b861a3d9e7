/*
 * Turns one application process from the data model into what the VPU manager needs to run it.
 * CreateApplicationProcess builds a descriptive ApplicationProcess record. CreateSimulatorProcess
 * picks the x86 or x64 bin folder and creates a VPU host process. CreateLoadData assembles the
 * LoadData payload, including the per-service data blocks. The constructor computes the
 * architecture, identifier, step size and TRZ path once into readonly fields, and all three public
 * methods only read them. Each optional service block is null unless the service is configured,
 * enabled in the experiment configuration and allowed by the local settings.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using torneTec.Veos.Components.ApplicationCoreServices.Environment;
using torneTec.Veos.Components.VpuManager.Internal.Helpers;
using torneTec.Veos.Components.VpuManager.Messages;
using torneTec.Veos.Contracts.DataContracts;
using torneTec.Veos.Contracts.VeosKernel;
using torneTec.Veos.Libraries.DataModel;
using torneTec.Veos.Libraries.SimulationCore;
using torneTec.Veos.Libraries.SimulationCore.Config;
using torneTec.Veos.Libraries.SimulationCore.Processes;
using torneTec.Veos.Libraries.SimulationCore.Timers;
using torneTec.Veos.Libraries.VeosCore;
using torneTec.Veos.Libraries.VeosCore.Exceptions;
using torneTec.Veos.Libraries.VeosCore.FileSystem;

using ApplicationProcess = torneTec.Veos.Contracts.VeosKernel.ApplicationProcess;
using ApplicationProcessKind = torneTec.Veos.Contracts.VeosKernel.ApplicationProcessKind;
using InstructionSetArchitecture = torneTec.Veos.Libraries.DataModel.InstructionSetArchitecture;

#endregion

namespace torneTec.Veos.Components.VpuManager.Internal.SpecificVpus
{
    // Represents a normal VPU with no special functions
    internal sealed class NormalVpu : SpecificVpuBase
    {
        #region Fields

        /// <summary>
        /// Position of this application among totalApplicationsCount. It is passed to the DAQ,
        /// model access and animation service data, but not to RTT, which uses its own index.
        /// </summary>
        private readonly uint applicationIndex;
        private readonly InstructionSetArchitecture architecture;
        private readonly IApplicationProcess dataModel;
        private readonly IExecutableApplication executableApplication;
        private readonly SimulationContext simulationContext;
        private readonly LoggingSettings loggingSettings;
        private readonly long stepSizeInNanoseconds;
        private readonly uint totalApplicationsCount;
        /// <summary>
        /// Separate index that counts only applications with real-time testing, paired with
        /// totalApplicationsWithRttCount. Both are used only in CreateRttServiceData.
        /// </summary>
        private readonly uint applicationIndexWithRtt;
        private readonly uint totalApplicationsWithRttCount;
        /// <summary>
        /// Null when the data model has no Trz variable description file. The same value goes into
        /// both ApplicationProcess and RttServiceData, so the two always agree.
        /// </summary>
        private readonly string? trzFilePath;

        #endregion

        #region Construction

        /// <summary>
        /// Stores the inputs and derives the cached values once. The step size computed here is
        /// reused by CreateApplicationProcess and CreateLoadData, so both report the same base step
        /// duration.
        /// </summary>
        public NormalVpu(IExecutableApplication executableApplication, IApplicationProcess dataModel,
                         uint applicationIndex, uint totalApplicationsCount, uint applicationIndexWithRtt, uint totalApplicationsWithRttCount,
                         SimulationContext simulationContext, LoggingSettings loggingSettings)
        {
            this.executableApplication = executableApplication;
            this.dataModel = dataModel;
            this.applicationIndex = applicationIndex;
            this.totalApplicationsCount = totalApplicationsCount;
            this.applicationIndexWithRtt = applicationIndexWithRtt;
            this.totalApplicationsWithRttCount = totalApplicationsWithRttCount;
            this.simulationContext = simulationContext;
            this.loggingSettings = loggingSettings;
            architecture = dataModel.TargetSimulationModule.InstructionSetArchitecture;
            Identifier = dataModel.FileSystemIdentifier;
            stepSizeInNanoseconds = GetStepSizeInNanoseconds(dataModel.TargetSoftware.BaseStepSize, dataModel.Name);
            trzFilePath = GetTrzFilePath();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Set from the data model's file system identifier; CreateSimulatorProcess also passes it
        /// to the host process factory.
        /// </summary>
        public override string Identifier { get; }

        /// <summary>
        /// Always true for this VPU type, with no condition.
        /// </summary>
        public override bool ShowNotRespondingMessage => true;

        // Inlined property to avoid jitting here for .NET core from other truly basic properties.
        private bool IsAnimationServiceEnabled
        {
            // True only when the service exists in the experiment configuration, its Enabled flag
            // is set, and the matching local setting allows it. A missing service gives null from
            // ?. and then false through ?? false, so the local setting is not consulted.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => (dataModel.ExperimentConfiguration.DsAnimationService.Value?.Enabled ?? false) && LocalSettings.IsAnimationServiceEnabled;
        }

        // Inlined property to avoid jitting here for .NET core from other truly basic properties.
        private bool IsBusAccessServiceEnabled
        {
            // Same three-way rule as the animation service: configured, enabled and allowed by the
            // bus access manager setting. The result decides whether CreateBusAccessServiceData
            // returns null.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => (dataModel.ExperimentConfiguration.BusAccessService.Value?.Enabled ?? false) && LocalSettings.IsBusAccessManagerEnabled;
        }

        // Inlined property to avoid jitting here for .NET core from other truly basic properties.
        private bool IsBypassServiceEnabled
        {
            // Gates CreateBypassServiceData and the "Bypassing" feature text. This lets
            // CreateBypassServiceData dereference Value with ! after this check.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => (dataModel.ExperimentConfiguration.BypassService.Value?.Enabled ?? false) && LocalSettings.IsInternalBypassingEnabled;
        }

        // Inlined property to avoid jitting here for .NET core from other truly basic properties.
        private bool IsDsDaqEnabled
        {
            // Gates CreateDsDaqServiceData. It differs from IsRestartEnabled, which only checks
            // that a DAQ service is configured.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => (dataModel.ExperimentConfiguration.DsDaqService.Value?.Enabled ?? false) && LocalSettings.IsDaqManagerEnabled;
        }

        // Inlined property to avoid jitting here for .NET core from other truly basic properties.
        private bool IsModelAccessEnabled
        {
            // Gates CreateModelAccessData, which later reads Value with ! because this check has
            // already failed on null.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => (dataModel.ExperimentConfiguration.DsModelAccessService.Value?.Enabled ?? false) && LocalSettings.IsModelAccessEnabled;
        }

        // Inlined property to avoid jitting here for .NET core from other truly basic properties.
        private bool IsXcpEnabled
        {
            // XCP also requires ServiceIsExternal. The second operand reads Value without a null
            // check, but && short-circuits: a null Value makes the first operand false before
            // Value is touched.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => (dataModel.ExperimentConfiguration.XcpService.Value?.Enabled ?? false)
                && dataModel.ExperimentConfiguration.XcpService.Value.ServiceIsExternal
                && LocalSettings.IsXcpEnabled;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Builds the descriptive record for this process. Drift and offset fall back to 0 when the
        /// runtime configuration is absent. The offset is given in seconds and converted to
        /// nanoseconds through SimulationTime.
        /// </summary>
        public override ApplicationProcess CreateApplicationProcess()
        {
            string author = dataModel.MetaData.Author;
            // Protobuf's Timestamp.FromDateTime throws ArgumentException unless the DateTime has
            // Kind Utc, so CreationDateTimeUtc must carry that kind.
            var createTimestamp = Google.Protobuf.WellKnownTypes.Timestamp.FromDateTime(dataModel.MetaData.CreationDateTimeUtc);
            string description = dataModel.MetaData.Description;
            double drift = dataModel.RuntimeConfiguration.Value?.Drift ?? 0;
            IEnumerable<ApplicationProcessFeature> features = GetFeatures();
            string fileHash = dataModel.FileReferences.DownloadFile.Checksum.Value;
            string id = dataModel.Id.ToString();
            ApplicationProcessKind kind = GetKind();
            string name = dataModel.Name;
            string normalizedName = dataModel.FileSystemIdentifier;
            double offset = dataModel.RuntimeConfiguration.Value?.Offset ?? 0;

            long offsetNanos = SimulationTime.FromSeconds(offset).TotalNanoseconds;
            // Features = { features } is a collection initializer on a protobuf repeated field, so
            // it adds every element of the list rather than replacing the field.
            var applicationProcess = new ApplicationProcess
            {
                Author = author,
                CreationDateTimeUtc = createTimestamp,
                Description = description,
                Drift = drift,
                Features = { features },
                Hash = fileHash,
                Id = id,
                Kind = kind,
                Name = name,
                NormalizedName = normalizedName,
                OffsetInNanoseconds = offsetNanos,
                StepSizeInNanoseconds = stepSizeInNanoseconds,
                TrzFilePath = trzFilePath
            };
            return applicationProcess;
        }

        /// <summary>
        /// Returns a host process that has been created but not started. On Linux its
        /// LD_LIBRARY_PATH has already been extended so the application's own directories are
        /// searched first.
        /// </summary>
        public override ISimulatorProcess CreateSimulatorProcess(IApplicationEnvironment environment)
        {
            IApplicationRootDirectory applicationRootDirectory = environment.ApplicationRootDirectory;
            // Any architecture other than x86 selects the x64 folder. Either folder property can
            // be null, which is handled below.
            IDirectoryAccess? binDirectory = architecture == InstructionSetArchitecture.x86
                ? applicationRootDirectory.X86BinaryFilesFolder
                : applicationRootDirectory.X64BinaryFilesFolder;

            bool isOsLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
            bool isArchitectureX86 = architecture == InstructionSetArchitecture.x86;

            // On Linux with an x86 model, checks that the VPU host executable exists and submits
            // CannotFindVpuHostX86Message if not. Execution then continues: a missing file alone
            // does not stop process creation, and only a null folder throws.
            if (isOsLinux && isArchitectureX86)
            {
                // programPath stays empty when there is no folder, so Path.Combine is never called
                // with a null folder.
                string programPath = (null == binDirectory) ? string.Empty
                    : Path.Combine(binDirectory.FullPath, ProcessUtilities.VpuHost.ProcessNameToStart);
                if (null == binDirectory || !File.Exists(programPath))
                {
                    LogHelper.SubmitMessage(new CannotFindVpuHostX86Message());
                }
            }

            // This check comes after the Linux x86 check, so in that case the message is logged
            // before the exception.
            if (binDirectory == null)
            {
                throw new InvalidOperationException("Could not find application bin directory.");
            }

            // The process is registered under the VPU manager's module name and the Identifier.
            // IndicateFailure sets how a crash is reported, and output goes to the simulation log
            // file.
            ISimulatorProcess process = SimulatorProcessFactory.Instance.CreateHostProcess(
                VpuManagerComponent.ModuleName,
                binDirectory, ProcessUtilities.VpuHost.ProcessNameToStart, Identifier, CrashBehavior.IndicateFailure, simulationContext.LogFile);

            // The loader variable is set before the process is returned, so the caller gets a
            // process whose environment already holds the library search path.
            if (isOsLinux)
            {
                UpdateLoaderVariable(process);
            }

            return process;
        }

        /// <summary>
        /// Collects everything the host needs to load the application. The nested
        /// ApplicationProcessData holds the per-service blocks, and BusAccessService is the only
        /// optional block at this level.
        /// </summary>
        public override LoadData CreateLoadData(IApplicationEnvironment environment)
        {
            ApplicationEnvironmentData applicationEnvironmentData = CreateApplicationEnvironmentData(environment);
            ApplicationProcessData applicationProcessData = CreateApplicationProcessData();
            BusData busData = CreateBusData();
            BusAccessServiceData? busAccessServiceData = CreateBusAccessServiceData();
            // Remote access and the log directory come from global settings, not from this
            // process's data model, so every VPU built from the same settings gets the same
            // values.
            bool enableRemoteAccess = GlobalSettings.IsRemoteAccessEnabled;
            string executableApplicationId = executableApplication.Id.ToString();
            bool isSimulationLoggingEnabled = loggingSettings.IsSimulationLoggingEnabled;
            bool isEventTracingEnabled = loggingSettings.IsEventTracingEnabled;
            string logFileDirectoryPath = GeneralSettings.LogFileDirectoryPath;
            string processId = dataModel.Id.ToString();
            string processName = dataModel.Name;

            var loadData = new LoadData
            {
                ApplicationEnvironment = applicationEnvironmentData,
                ApplicationProcess = applicationProcessData,
                BaseStepDurationNanos = stepSizeInNanoseconds,
                Bus = busData,
                BusAccessService = busAccessServiceData,
                EnableRemoteAccess = enableRemoteAccess,
                ExecutableApplicationId = executableApplicationId,
                IsSimulationLoggingEnabled = isSimulationLoggingEnabled,
                IsEventTracingEnabled = isEventTracingEnabled,
                LogFileDirectoryPath = logFileDirectoryPath,
                ProcessId = processId,
                ProcessName = processName
            };
            return loadData;
        }

        /// <summary>
        /// Builds the dynamic loader search path in a fixed order: the download file's directory,
        /// then the distinct custom download directories, then any existing LD_LIBRARY_PATH. For
        /// example, directories A and B plus an existing value X give "A:B:X", so the application's
        /// libraries win over system ones.
        /// </summary>
        private void UpdateLoaderVariable(ISimulatorProcess process)
        {
            var logicalLoadPathDirectories = new List<string>()
            {
                dataModel.FileReferences.DownloadFile.DirectoryName
            };

            logicalLoadPathDirectories.AddRange(GetCustomLoadDirectoryPaths());

            // Append existing LD_LIBRARY_PATH.
            string ldBasePath = process.GetEnvironmentVariable("LD_LIBRARY_PATH");
            // An empty or whitespace value is skipped so the joined string has no trailing colon
            // or blank entry.
            if (!string.IsNullOrWhiteSpace(ldBasePath))
            {
                logicalLoadPathDirectories.Add(ldBasePath);
            }

            process.SetEnvironmentVariable("LD_LIBRARY_PATH", string.Join(":", logicalLoadPathDirectories));
        }

        /// <summary>
        /// Gathers the per-service blocks and file paths. Each Create call returns null for a
        /// disabled service, which the host reads as "not present".
        /// </summary>
        private ApplicationProcessData CreateApplicationProcessData()
        {
            string binaryFilePath = dataModel.FileReferences.DownloadFile.FullName;
            BypassServiceData? bypassServiceData = CreateBypassServiceData();
            CodeCoverageData? codeCoverageData = CreateCodeCoverageData();
            // Same distinct directory list that UpdateLoaderVariable adds to LD_LIBRARY_PATH, so
            // the loader path and the reported paths match.
            IEnumerable<string> customDownloadDirectoryPaths = GetCustomLoadDirectoryPaths();
            DsDaqServiceData? dsDaqServiceData = CreateDsDaqServiceData();
            Contracts.DataContracts.InstructionSetArchitecture instructionSetArchitecture = GetInstructionSetArchitecture();
            // Restart is tied only to a DAQ service being configured. It stays true even when
            // IsDsDaqEnabled is false and DsDaqService is null.
            bool isRestartEnabled = dataModel.ExperimentConfiguration.DsDaqService.HasValue;
            ModelAccessData? modelAccessData = CreateModelAccessData();
            uint modelConfigurationId = dataModel.ModelConfigurationId;
            ModelFlags modelFlags = GetModelFlags();
            AnimationServiceData? animationServiceData = CreateAnimationService();
            string portCommunicationSessionId = GetPortCommunicationSessionId();
            RttServiceData? rttServiceData = CreateRttServiceData();
            string symbolTableFilePath = GetSymbolTableFilePath();
            XcpServiceData? xcpServiceData = CreateXcpServiceData();

            var applicationProcessData = new ApplicationProcessData
            {
                AnimationService = animationServiceData,
                BinaryFilePath = binaryFilePath,
                BypassService = bypassServiceData,
                CodeCoverage = codeCoverageData,
                CustomDownloadDirectoryPaths = { customDownloadDirectoryPaths },
                DsDaqService = dsDaqServiceData,
                InstructionSetArchitecture = instructionSetArchitecture,
                IsRestartEnabled = isRestartEnabled,
                ModelAccess = modelAccessData,
                ModelConfigurationId = modelConfigurationId,
                ModelFlags = modelFlags,
                PortCommunicationSessionId = portCommunicationSessionId,
                RttService = rttServiceData,
                SymbolTableFilePath = symbolTableFilePath,
                XcpService = xcpServiceData
            };
            return applicationProcessData;
        }

        /// <summary>
        /// The block carries no fields; whether it is present or null is the only signal.
        /// </summary>
        private BusAccessServiceData? CreateBusAccessServiceData()
        {
            if (!IsBusAccessServiceEnabled)
            {
                return null;
            }

            return new BusAccessServiceData();
        }

        /// <summary>
        /// Bus data is always created, whatever services are configured. It carries the shared bus
        /// communication model path and the bus logging flag.
        /// </summary>
        private BusData CreateBusData()
        {
            BusData busData = new BusData
            {
                BusCommunicationModelFilePath = simulationContext.BusCommunicationMaster.ModelFilePath,
                IsBusLoggingEnabled = loggingSettings.IsBusLoggingEnabled
            };
            return busData;
        }

        /// <summary>
        /// Copies the bypass port and address extension. Value! is safe only because
        /// IsBypassServiceEnabled already returned false for a null Value.
        /// </summary>
        private BypassServiceData? CreateBypassServiceData()
        {
            if (!IsBypassServiceEnabled)
            {
                return null;
            }

            ISimulationObjectNullable<IBypassService> bypassService = dataModel.ExperimentConfiguration.BypassService;
            uint bypassAddressExtension = bypassService.Value!.BypassAddressExtension;
            ushort bypassServicePort = bypassService.Value.BypassServicePort;

            var bypassServiceData = new BypassServiceData
            {
                AddressExtension = bypassAddressExtension,
                ServicePort = bypassServicePort
            };
            return bypassServiceData;
        }

        /// <summary>
        /// Gated by CodeCoverageSupported alone, not by local settings. When coverage is supported
        /// but no coverage file is referenced, the block still exists with a null MonSymFilePath.
        /// </summary>
        private CodeCoverageData? CreateCodeCoverageData()
        {
            if (!dataModel.CodeCoverageSupported)
            {
                return null;
            }

            string? monSymFilePath = dataModel.FileReferences.CodeCoverageFile.Value?.FullName;
            var codeCoverageData = new CodeCoverageData { MonSymFilePath = monSymFilePath };
            return codeCoverageData;
        }

        /// <summary>
        /// Gives DAQ the application index and total count so each application knows its position
        /// among all of them.
        /// </summary>
        private DsDaqServiceData? CreateDsDaqServiceData()
        {
            if (!IsDsDaqEnabled)
            {
                return null;
            }

            var dsDaqServiceData = new DsDaqServiceData
            {
                ApplicationCount = totalApplicationsCount,
                ApplicationIndex = applicationIndex
            };
            return dsDaqServiceData;
        }

        /// <summary>
        /// Besides index and count, passes the number of co-simulation participants from the
        /// configured model access service.
        /// </summary>
        private ModelAccessData? CreateModelAccessData()
        {
            if (!IsModelAccessEnabled)
            {
                return null;
            }

            ISimulationObjectNullable<IDsModelAccessService> dsModelAccessService = dataModel.ExperimentConfiguration.DsModelAccessService;
            uint coSimulationParticipantsCount = dsModelAccessService.Value!.NumberOfCosimulationParticipants;

            var modelAccessData = new ModelAccessData
            {
                CoSimulationParticipantsCount = coSimulationParticipantsCount,
                ApplicationCount = totalApplicationsCount,
                ApplicationIndex = applicationIndex
            };
            return modelAccessData;
        }

        /// <summary>
        /// Same index and count pairing as DAQ and model access, gated by
        /// IsAnimationServiceEnabled.
        /// </summary>
        private AnimationServiceData? CreateAnimationService()
        {
            if (!IsAnimationServiceEnabled)
            {
                return null;
            }

            var animationService = new AnimationServiceData
            {
                ApplicationCount = totalApplicationsCount,
                ApplicationIndex = applicationIndex
            };
            return animationService;
        }

        /// <summary>
        /// Gated by the data model's real-time testing check. Uses the RTT-specific index and
        /// count, and an RTT step size that is separate from the base step size.
        /// </summary>
        private RttServiceData? CreateRttServiceData()
        {
            if (!dataModel.IsRealTimeTestingEnabled())
            {
                return null;
            }

            long rttStepSizeNanoseconds = GetRttStepSizeInNanoseconds();
            // True only when exactly one application in total has RTT. For example, a count of 1
            // gives true and a count of 3 gives false.
            var onlyInThisNode = totalApplicationsWithRttCount == 1;
            var enableTensorFlow = dataModel.ExperimentConfiguration.RttService.Value!.EnableTensorFlow;
            var rttServiceData = new RttServiceData
            {
                ApplicationCount = totalApplicationsWithRttCount,
                ApplicationIndex = applicationIndexWithRtt,
                BaseStepDurationNanos = rttStepSizeNanoseconds,
                OnlyInThisNode = onlyInThisNode,
                TrzFilePath = trzFilePath,
                EnableTensorFlow = enableTensorFlow,
            };
            return rttServiceData;
        }

        /// <summary>
        /// Passes the XCP port, the logging flag and the memory segment layout. The segment
        /// projection is lazy and runs when the repeated field initializer adds it.
        /// </summary>
        private XcpServiceData? CreateXcpServiceData()
        {
            if (!IsXcpEnabled)
            {
                return null;
            }

            ISimulationObjectNullable<IXcpService> xcpService = dataModel.ExperimentConfiguration.XcpService;
            bool isXcpLoggingEnabled = loggingSettings.IsXcpLoggingEnabled;
            int tcpPort = xcpService.Value!.TcpPort;
            IEnumerable<MemorySegment> memorySegments = xcpService.Value.MemorySegments.Select(segment =>
                new MemorySegment
                {
                    Number = (uint)segment.ContinuousNumber,
                    SizeInBytes = segment.SizeInBytes,
                    StartAddress = segment.StartAddress
                });

            var xcpServiceData = new XcpServiceData
            {
                IsXcpLoggingEnabled = isXcpLoggingEnabled,
                MemorySegments = { memorySegments },
                TcpPort = tcpPort
            };
            return xcpServiceData;
        }

        /// <summary>
        /// Converts the RTT base step size from seconds to nanoseconds. If SimulationTime rejects
        /// the value with ArgumentOutOfRangeException, the failure becomes a logged user message
        /// plus a VeosCoreException.
        /// </summary>
        private long GetRttStepSizeInNanoseconds()
        {
            double rttStepSize = dataModel.ExperimentConfiguration.RttService.Value!.RttBaseStepSize;
            try
            {
                SimulationTime simulationTime = SimulationTime.FromSeconds(rttStepSize);
                return simulationTime.TotalNanoseconds;
            }
            catch (ArgumentOutOfRangeException)
            {
                // SubmitMessage returns a key, which becomes the exception's message so the thrown
                // error refers to the logged entry.
                string messageKey =
                    LogHelper.SubmitMessage(new RttStepSizeOutOfRangeMessage(rttStepSize, dataModel.Name));
                throw new VeosCoreException(messageKey);
            }
        }

        /// <summary>
        /// Removes duplicate directories and materializes the list. For example, two custom files
        /// in the same directory give one path, which keeps LD_LIBRARY_PATH free of repeats.
        /// </summary>
        private IEnumerable<string> GetCustomLoadDirectoryPaths()
        {
            return dataModel.FileReferences.CustomDownloadFiles.Select(file => file.DirectoryName).Distinct().ToList();
        }

        /// <summary>
        /// Builds key/value text pairs that describe the application. Values are formatted as
        /// strings, and the order of the Add calls below is the order of the list.
        /// </summary>
        private List<ApplicationProcessFeature> GetFeatures()
        {
            var features = new List<ApplicationProcessFeature>();

            void AddFeature(string key, string value)
            {
                features.Add(new ApplicationProcessFeature { Key = key, Value = value });
            }

            // Gives three states: "false" when the service is not configured, "disabled" when it
            // is configured but isEnabled is false, and "true" otherwise.
            void AddSmartServiceFeature(string name, ISimulationObjectReference<ISmartService> smartService, bool isEnabled)
            {
                if (!smartService.HasValue)
                {
                    AddFeature(name, "false");
                    return;
                }

                AddFeature(name, isEnabled ? "true" : "disabled");
            }

            IExperimentationConfiguration experimentationConfiguration = dataModel.ExperimentConfiguration;

            // Invariant culture keeps '.' as the decimal separator whatever the machine's locale,
            // so a step size of 0.001 always reads "0.001".
            AddFeature("Step Size", dataModel.TargetSoftware.BaseStepSize.ToString(System.Globalization.CultureInfo.InvariantCulture));
            AddFeature("Compiler", dataModel.TargetSimulationModule.CompilerName);
            AddFeature("TargetBoard", dataModel.TargetSimulationModule.TargetBoard);
            AddFeature("Debug", $"{dataModel.FileReferences.DebugSymbolFile.HasValue}");

            AddSmartServiceFeature("Bypassing", experimentationConfiguration.BypassService, IsBypassServiceEnabled);
            // Port and address extension are listed whenever bypass is configured, even when its
            // state is "disabled".
            if (experimentationConfiguration.BypassService.HasValue)
            {
                AddFeature("Bypassing Port", $"{experimentationConfiguration.BypassService.Value.BypassServicePort}");
                AddFeature("Bypassing Address Extension", $"{experimentationConfiguration.BypassService.Value.BypassAddressExtension}");
            }

            AddSmartServiceFeature("DSDAQ", experimentationConfiguration.DsDaqService, IsDsDaqEnabled);
            // RTT uses the data model's real-time testing check as its enabled state, not a local
            // setting, unlike the other services.
            AddSmartServiceFeature("RTT", experimentationConfiguration.RttService, dataModel.IsRealTimeTestingEnabled());
            if (experimentationConfiguration.RttService.HasValue)
            {
                AddFeature("RTT Step Size", experimentationConfiguration.RttService.Value.RttBaseStepSize.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            // XCP's enabled state also needs ServiceIsExternal. A configured internal XCP service
            // therefore shows "disabled" while its port is still listed.
            AddSmartServiceFeature("XCP", experimentationConfiguration.XcpService, IsXcpEnabled);
            if (experimentationConfiguration.XcpService.HasValue)
            {
                AddFeature("XCP Port", $"{experimentationConfiguration.XcpService.Value.TcpPort}");
            }

            return features;
        }

        /// <summary>
        /// Maps the data model enum to the contract enum. Any value other than x86 or x64 throws
        /// ArgumentOutOfRangeException, which fails CreateLoadData.
        /// </summary>
        private Contracts.DataContracts.InstructionSetArchitecture GetInstructionSetArchitecture()
        {
            InstructionSetArchitecture instructionSetArchitecture = dataModel.TargetSimulationModule.InstructionSetArchitecture;
            Contracts.DataContracts.InstructionSetArchitecture result;
            switch (instructionSetArchitecture)
            {
                case torneTec.Veos.Libraries.DataModel.InstructionSetArchitecture.x86:
                    result = Contracts.DataContracts.InstructionSetArchitecture.X86;
                    break;
                case torneTec.Veos.Libraries.DataModel.InstructionSetArchitecture.x64:
                    result = Contracts.DataContracts.InstructionSetArchitecture.X64;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(instructionSetArchitecture), instructionSetArchitecture, null);
            }
            return result;
        }

        /// <summary>
        /// Uses only whether an XCP service is configured, not whether it is enabled. Without one
        /// the kind is Unspecified; with one it is XcpServer if the data model kind is XcpServer,
        /// otherwise XcpHost.
        /// </summary>
        private ApplicationProcessKind GetKind()
        {
            bool isXcpHost = dataModel.ExperimentConfiguration.XcpService.HasValue;
            bool isServer = dataModel.ApplicationProcessKind == Libraries.DataModel.ApplicationProcessKind.XcpServer;

            if (!isXcpHost)
            {
                return ApplicationProcessKind.Unspecified;
            }

            if (!isServer)
            {
                return ApplicationProcessKind.XcpHost;
            }

            return ApplicationProcessKind.XcpServer;
        }

        /// <summary>
        /// Starts with no flags set and ORs in each flag that applies. For example, an electrical
        /// motor simulator with a CAN connector gets IsEmsModel | HasBusConnectorForCan. Several
        /// connectors of one protocol still set a single flag.
        /// </summary>
        private ModelFlags GetModelFlags()
        {
            ModelFlags result = default;
            if (dataModel.ApplicationProcessKind == torneTec.Veos.Libraries.DataModel.ApplicationProcessKind.ElectricalMotorSimulator)
            {
                result |= ModelFlags.IsEmsModel;
            }

            if (dataModel.BusConnectors.Any(connector => connector.Protocol == Libraries.DataModel.BusProtocol.Can))
            {
                result |= ModelFlags.HasBusConnectorForCan;
            }

            if (dataModel.BusConnectors.Any(connector => connector.Protocol == Libraries.DataModel.BusProtocol.FlexRay))
            {
                result |= ModelFlags.HasBusConnectorForFlexRay;
            }

            return result;
        }

        /// <summary>
        /// Returns the port communication session id only when that master contains this VPU's Id;
        /// otherwise it returns an empty string.
        /// </summary>
        private string GetPortCommunicationSessionId()
        {
            bool containsVpu = simulationContext.PortCommunicationMaster.ContainsVpu(dataModel.Id);
            return containsVpu ? simulationContext.PortCommunicationMaster.SessionId.ToString() : string.Empty;
        }

        /// <summary>
        /// Returns an empty string rather than null when there is no symbol table file.
        /// </summary>
        private string GetSymbolTableFilePath()
        {
            ISimulationObjectNullable<IFileReference> symbolTableFileReference = dataModel.FileReferences.SymbolTableFile;
            return symbolTableFileReference.HasValue ? symbolTableFileReference.Value!.FullName : "";
        }

        /// <summary>
        /// Takes the first Trz entry among the variable descriptions and ignores any others.
        /// Returns null when there is none.
        /// </summary>
        private string? GetTrzFilePath()
        {
            IFileReference? trzFileReference = dataModel.FileReferences.VariableDescriptions
                .FirstOrDefault(fileReference => fileReference.FileType == FileType.Trz);
            return trzFileReference?.FullName;
        }

        #endregion
    }
}
