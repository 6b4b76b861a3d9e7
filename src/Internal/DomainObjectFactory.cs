/*
 * Builds the LoadData messages that describe each VPU to load. One overload handles target
 * machines and one handles application processes. Both share the environment directories, bus
 * data, logging flags and a base step size that reports overflow to the user. Each optional
 * service is filled in only when the experiment configures it and UserSettings does not disable
 * it. The factory keeps state: every process with DAQ or RTT takes the next index from a counter.
 * That makes the call order decide the indices, and one instance should serve every process of the
 * executable application.
 */
using System;
using System.Linq;
using torneTec.Veos.Components.ApplicationCoreServices.Environment;
using torneTec.Veos.Libraries.DataModel;
using torneTec.Veos.Libraries.SimulationCore;
using torneTec.Veos.Libraries.SimulationCore.DataContracts;
using torneTec.Veos.Libraries.SimulationCore.Exceptions;
using torneTec.Veos.Libraries.SimulationCore.Messages;
using torneTec.Veos.Libraries.SimulationCore.Timers;
using torneTec.Veos.Libraries.VeosCore.Exceptions;
using ConnectionType = torneTec.Veos.Libraries.SimulationCore.DataContracts.ConnectionType;
using InstructionSetArchitecture = torneTec.Veos.Libraries.SimulationCore.DataContracts.InstructionSetArchitecture;

namespace torneTec.Veos.Components.VpuManager.Internal
{
    internal sealed class DomainObjectFactory
    {
        private readonly Guid executableApplicationId;
        private readonly SimulationContext simulationContext;
        private readonly LoggingSettings loggingSettings;
        /// <summary>
        /// This is the count of all application processes, not only those with DAQ configured.
        /// </summary>
        private readonly uint daqApplicationCount;
        /// <summary>
        /// This counts processes whose configuration has RTT, before ConvertRttService checks
        /// DisableRtt.
        /// </summary>
        private readonly uint rttApplicationCount;
        /// <summary>
        /// The next DAQ and RTT indices are 1-based and go up by one with each assignment.
        /// </summary>
        private uint nextDaqApplicationIndex;
        private uint nextRttApplicationIndex;

        public DomainObjectFactory(IExecutableApplication executableApplicationDataModel, SimulationContext simulationContext,
            LoggingSettings loggingSettings)
        {
            executableApplicationId = executableApplicationDataModel.Id;
            this.simulationContext = simulationContext;
            this.loggingSettings = loggingSettings;
            daqApplicationCount = (uint)executableApplicationDataModel.ApplicationProcesses.Count;
            nextDaqApplicationIndex = 1;
            rttApplicationCount = (uint)executableApplicationDataModel.ApplicationProcesses.Count(vpu =>
                vpu.ExperimentConfiguration.RttService.HasValue);
            nextRttApplicationIndex = 1;
        }

        /// <summary>
        /// Unlike the process overload, this always sets BusAccessService and never an
        /// ApplicationProcess. A null list of machine application files gives an empty path
        /// collection, and a null MacRange stays null.
        /// </summary>
        public LoadData CreateLoadData(ITargetMachine targetMachine)
        {
            var data = new LoadData
            {
                ApplicationEnvironment = CreateEnvironment(),
                BaseStepSize = GetBaseStepSize(targetMachine.StepSize, $"base step size for {targetMachine.Name}"),
                Bus = CreateBusData(),
                BusAccessService = new BusAccessServiceData(),
                ExecutableApplicationId = executableApplicationId.ToString(),
                IsSimulationLoggingEnabled = loggingSettings.IsSimulationLoggingEnabled,
                LogFileDirectoryPath = UserSettings.Instance.LogFileDirectoryPath,
                ProcessId = targetMachine.Id.ToString(),
                ProcessName = targetMachine.Name,
                TargetMachine = new TargetMachineData
                {
                    ApplicationFilePaths =
                    {
                        targetMachine.FileReferences.MachineApplicationFiles?.Select(file => file.FullName) ?? Enumerable.Empty<string>()
                    },
                    ConnectionType = Convert(targetMachine.HypervisorConnectionSettings.ConnectionType),
                    MacRange = targetMachine.HypervisorConnectionSettings.MacRange?.ToList(),
                    MemorySizeInMegaBytes = targetMachine.MemorySize,
                    NumberOfCpuCores = (uint)targetMachine.NumberOfCpuCores
                }
            };

            return data;
        }

        /// <summary>
        /// BusAccessService is left out of the initializer here and is added afterwards only when
        /// the experiment configures it.
        /// </summary>
        public LoadData CreateLoadData(IApplicationProcess process)
        {
            var data = new LoadData
            {
                ApplicationEnvironment = CreateEnvironment(),
                ApplicationProcess = ConvertApplicationProcess(process),
                BaseStepSize = GetBaseStepSize(process.TargetSoftware.BaseStepSize,
                    $"base step size for {process.Name}"),
                Bus = CreateBusData(),
                ExecutableApplicationId = executableApplicationId.ToString(),
                IsSimulationLoggingEnabled = loggingSettings.IsSimulationLoggingEnabled,
                LogFileDirectoryPath = UserSettings.Instance.LogFileDirectoryPath,
                ProcessId = process.Id.ToString(),
                ProcessName = process.Name
            };
            ConvertBusAccessService(process.ExperimentConfiguration, data);
            return data;
        }

        private static ApplicationEnvironmentData CreateEnvironment()
        {
            var applicationEnvironment = VpuManagerComponent.ApplicationCoreServices.ApplicationEnvironment;
            var environment = new ApplicationEnvironmentData
            {
                GlobalUserSettingsDirectory = applicationEnvironment.GlobalUserSettingsDirectory.FullPath,
                SimulationToolsDirectory = applicationEnvironment.ApplicationRootDirectory.SimulationToolsFolder.FullPath,
                TemporaryDirectory = applicationEnvironment.TemporaryDirectory.FullPath,
                ToolsDirectory = applicationEnvironment.ApplicationRootDirectory.ToolsFolder.FullPath
            };
            return environment;
        }

        /// <summary>
        /// If the conversion to SimulationTime overflows, the user gets an error message that names
        /// the description. The exception is then thrown again as a VeosCoreException, so building
        /// the load data stops.
        /// </summary>
        private static SimulationTime GetBaseStepSize(double value, string description)
        {
            try
            {
                return SimulationTime.FromSeconds(value);
            }
            catch (SimulationTimeOverflowException exception)
            {
                var messageForUser = exception.CreateMessageForUser(description);
                new ErrorMessage(messageForUser).Submit();
                throw new VeosCoreException(messageForUser);
            }
        }

        /// <summary>
        /// The file path can be null when the code coverage file reference holds no file.
        /// </summary>
        private static void ConvertCodeCoverage(IApplicationProcess process, ApplicationProcessData data)
        {
            if (process.CodeCoverageSupported)
            {
                data.CodeCoverage = new CodeCoverageData
                {
                    MonSymFilePath = process.FileReferences.CodeCoverageFile.Value?.FullName
                };
            }
        }

        /// <summary>
        /// This uses the same rule as the other service converters: configured in the experiment
        /// and not switched off in UserSettings.
        /// </summary>
        private static void ConvertBusAccessService(IExperimentationConfiguration experiment, LoadData data)
        {
            if (experiment.BusAccessService.HasValue && !UserSettings.Instance.DisableBam)
            {
                data.BusAccessService = new BusAccessServiceData();
            }
        }

        /// <summary>
        /// The address extension and service port are cast to the contract's uint and int types.
        /// </summary>
        private static void ConvertBypassService(IExperimentationConfiguration experiment, ApplicationProcessData data)
        {
            if (experiment.BypassService.HasValue && !UserSettings.Instance.DisableByp)
            {
                data.BypassService = new BypassServiceData
                {
                    AddressExtension = (uint)experiment.BypassService.Value.BypassAddressExtension,
                    ServicePort = (int)experiment.BypassService.Value.BypassServicePort
                };
            }
        }

        private static void ConvertMotionService(IExperimentationConfiguration experiment, ApplicationProcessData data)
        {
            if (experiment.MotionService.HasValue && !UserSettings.Instance.DisableMotMan)
            {
                data.MotionService = new MotionServiceData();
            }
        }

        /// <summary>
        /// This method is an instance method only because it reads the XCP logging flag. It copies
        /// each configured memory segment, with its continuous number as the segment number.
        /// </summary>
        private void ConvertXcpService(IExperimentationConfiguration experiment, ApplicationProcessData data)
        {
            if (experiment.XcpService.HasValue && !UserSettings.Instance.DisableXcp)
            {
                data.XcpService = new XcpServiceData
                {
                    IsXcpLoggingEnabled = loggingSettings.IsXcpLoggingEnabled,
                    TcpPort = (int)experiment.XcpService.Value.TcpPort,
                    MemorySegments =
                    {
                        experiment.XcpService.Value.MemorySegments.Select(segment =>
                            new MemorySegment
                            {
                                Number = (uint)segment.ContinuousNumber,
                                SizeInBytes = segment.SizeInBytes,
                                StartAddress = segment.StartAddress
                            })
                    }
                };
            }
        }

        /// <summary>
        /// Only Arm and PowerPc map; any other value throws. The initial Arm is overwritten on
        /// every path that returns.
        /// </summary>
        private static InstructionSetArchitecture Convert(Libraries.DataModel.InstructionSetArchitecture value)
        {
            var architectureForDataContracts = InstructionSetArchitecture.Arm;

            switch (value)
            {
                case Libraries.DataModel.InstructionSetArchitecture.Arm:
                    architectureForDataContracts = InstructionSetArchitecture.Arm;
                    break;
                case Libraries.DataModel.InstructionSetArchitecture.PowerPc:
                    architectureForDataContracts = InstructionSetArchitecture.PowerPc;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(value), value, null);
            }

            return architectureForDataContracts;
        }

        /// <summary>
        /// InternalIp maps to the contract's Internal. Any value not listed throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static ConnectionType Convert(Libraries.DataModel.ConnectionType connectionType)
        {
            switch (connectionType)
            {
                case Libraries.DataModel.ConnectionType.None:
                    return ConnectionType.None;

                case Libraries.DataModel.ConnectionType.InternalIp:
                    return ConnectionType.Internal;

                case Libraries.DataModel.ConnectionType.DefaultTun:
                    return ConnectionType.DefaultTun;

                case Libraries.DataModel.ConnectionType.Vxcomm:
                    return ConnectionType.Vxcomm;

                default:
                    throw new ArgumentOutOfRangeException(nameof(connectionType), connectionType, null);
            }
        }

        /// <summary>
        /// The flags add up independently. For example, a deterministic controller with a
        /// LocalControllerArea connector gets RealTimeApplicationModel | CanBusTargetSoftware, and
        /// one with no matching kind or connector gets None.
        /// </summary>
        private static ModelFlags GetModelFlags(IApplicationProcess process)
        {
            var flags = ModelFlags.None;
            if (process.ApplicationProcessKind == ApplicationProcessKind.DeterministicController)
            {
                flags |= ModelFlags.RealTimeApplicationModel;
            }

            if (process.BusConnectors.Any(connector => connector.Protocol == BusProtocol.LocalControllerArea))
            {
                flags |= ModelFlags.CanBusTargetSoftware;
            }

            if (process.BusConnectors.Any(connector => connector.Protocol == BusProtocol.XilBusProtocol))
            {
                flags |= ModelFlags.XilBusTargetSoftware;
            }

            return flags;
        }

        private BusData CreateBusData()
        {
            return new BusData
            {
                BusCommunicationModelFilePath = simulationContext.BusCommunicationMaster.ModelFilePath,
                IsBusLoggingEnabled = loggingSettings.IsBusLoggingEnabled
            };
        }

        /// <summary>
        /// Download directories are deduplicated, so two custom files in one folder give one path.
        /// IsRestartEnabled follows whether DAQ is configured and ignores DisableDsDaq.
        /// </summary>
        private ApplicationProcessData ConvertApplicationProcess(IApplicationProcess process)
        {
            var data = new ApplicationProcessData
            {
                BinaryFilePath = process.FileReferences.DownloadFile.FullName,
                CustomDownloadDirectoryPaths =
                {
                    process.FileReferences.CustomDownloadFiles.Select(file => file.DirectoryName)
                        .Distinct()
                },
                InstructionSetArchitecture =
                    Convert(process.TargetSimulationModule.InstructionSetArchitecture),
                IsRestartEnabled = process.ExperimentConfiguration.DsDaqService.HasValue,
                ModelConfigurationId = process.ModelConfigurationId,
                ModelFlags = GetModelFlags(process)
            };

            // A port communication session id is set only for VPUs that the port communication
            // master contains.
            if (simulationContext.PortCommunicationMaster.ContainsVpu(process.Id))
            {
                data.PortCommunicationSessionId =
                    simulationContext.PortCommunicationMaster.SessionId.ToString();
            }

            if (process.FileReferences.SymbolTableFile.HasValue)
            {
                data.SymbolTableFilePath = process.FileReferences.SymbolTableFile.Value.FullName;
            }

            ConvertCodeCoverage(process, data);

            var experiment = process.ExperimentConfiguration;
            // Of these, DAQ and RTT take indices from the shared counters.
            ConvertBypassService(experiment, data);
            ConvertDaqService(experiment, data);
            ConvertMotionService(experiment, data);
            ConvertRttService(process, experiment, data);
            ConvertXcpService(experiment, data);

            return data;
        }

        /// <summary>
        /// The index is taken only when DAQ is both configured and enabled. For example, with three
        /// processes where the first and third have DAQ, they get indices 1 and 2, each with
        /// ApplicationCount 3.
        /// </summary>
        private void ConvertDaqService(IExperimentationConfiguration experiment, ApplicationProcessData data)
        {
            if (experiment.DsDaqService.HasValue && !UserSettings.Instance.DisableDsDaq)
            {
                var assignedIndex = nextDaqApplicationIndex++;
                data.DsDaqService = new DsDaqServiceData
                {
                    ApplicationCount = daqApplicationCount,
                    ApplicationIndex = assignedIndex
                };
            }
        }

        /// <summary>
        /// OnlyInThisNode is true when exactly one process configures RTT. First throws
        /// InvalidOperationException when the process has no variable description of type
        /// SignalRecordingTrigger.
        /// </summary>
        private void ConvertRttService(IApplicationProcess process, IExperimentationConfiguration experiment,
            ApplicationProcessData data)
        {
            if (experiment.RttService.HasValue && !UserSettings.Instance.DisableRtt)
            {
                data.RttService = new RttServiceData
                {
                    ApplicationCount = rttApplicationCount,
                    ApplicationIndex = nextRttApplicationIndex++,
                    BaseStepSize = GetBaseStepSize(experiment.RttService.Value.RttBaseStepSize,
                        $"real-time testing base step size for {process.Name}"),
                    OnlyInThisNode = rttApplicationCount == 1,
                    TrzFilePath = process.FileReferences.VariableDescriptions.First(fileReference =>
                        fileReference.FileType == FileType.SignalRecordingTrigger).FullName
                };
            }
        }
    }
}
