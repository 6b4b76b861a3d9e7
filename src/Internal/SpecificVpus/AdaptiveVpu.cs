/*
 * Turns one target machine model into the three things the VPU manager needs for an adaptive VPU:
 * the application process record, the host process to start, and the load data sent to that
 * process. The constructor works out the step size and the identifier once.
 * CreateApplicationProcess, CreateSimulatorProcess and CreateLoadData all reuse those two values,
 * so the three results agree. Private helpers map model settings (bus, connection type, MAC range,
 * application files) into the protobuf data contracts. Fields are only set in the constructor, so
 * the Create methods do not depend on call order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using torneTec.Veos.Components.ApplicationCoreServices.Environment;
using torneTec.Veos.Contracts.DataContracts;
using torneTec.Veos.Contracts.VeosKernel;
using torneTec.Veos.Libraries.DataModel;
using torneTec.Veos.Libraries.SimulationCore.Config;
using torneTec.Veos.Libraries.SimulationCore.Processes;
using torneTec.Veos.Libraries.SimulationCore.Timers;
using torneTec.Veos.Libraries.VeosCore.FileSystem;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Timestamp = Google.Protobuf.WellKnownTypes.Timestamp;
using DataModel = torneTec.Veos.Libraries.DataModel;
using ConnectionType = torneTec.Veos.Contracts.DataContracts.ConnectionType;
using ApplicationProcessKind = torneTec.Veos.Contracts.VeosKernel.ApplicationProcessKind;

namespace torneTec.Veos.Components.VpuManager.Internal.SpecificVpus
{
    internal sealed class AdaptiveVpu : SpecificVpuBase
    {
        private readonly IExecutableApplication executableApplication;
        private readonly ITargetMachine dataModel;
        private readonly SimulationContext simulationContext;
        private readonly LoggingSettings loggingSettings;
        /// <summary>
        /// Computed once and used both as StepSizeInNanoseconds of the process record and as
        /// BaseStepDurationNanos of the load data, so the two always match.
        /// </summary>
        private readonly long stepSizeInNanoseconds;

        public AdaptiveVpu(
            IExecutableApplication executableApplication,
            ITargetMachine dataModel,
            SimulationContext simulationContext,
            LoggingSettings loggingSettings)
        {
            this.executableApplication = executableApplication;
            this.dataModel = dataModel;
            this.simulationContext = simulationContext;
            this.loggingSettings = loggingSettings;
            
            this.stepSizeInNanoseconds = GetStepSizeInNanoseconds(this.dataModel.StepSize, this.dataModel.Name);
            // Same value as NormalizedName in the process record and as the host process
            // identifier, which ties all three together.
            Identifier = this.dataModel.FileSystemIdentifier;
        }

        public override string Identifier { get; }

        public override bool ShowNotRespondingMessage => false;

        public override ApplicationProcess CreateApplicationProcess()
        {
            string author = this.dataModel.MetaData.Author;
            Timestamp creationDateTimeUtc = Timestamp.FromDateTime(this.dataModel.MetaData.CreationDateTimeUtc);
            string description = this.dataModel.MetaData.Description;
            // Drift and offset fall back to 0 when the runtime configuration has no value, so a
            // model without one still yields a complete record.
            double drift = this.dataModel.RuntimeConfiguration.Value?.Drift ?? 0;

            var features = GetFeatures();

            string id = this.dataModel.Id.ToString();
            string name = this.dataModel.Name;
            string normalizedName = this.dataModel.FileSystemIdentifier;
            double offsetAsSeconds = this.dataModel.RuntimeConfiguration.Value?.Offset ?? 0;
            // The model keeps the offset in seconds, while the contract wants whole nanoseconds,
            // so it is converted through SimulationTime.
            long offsetInNanoseconds = SimulationTime.FromSeconds(offsetAsSeconds).TotalNanoseconds;

            var applicationProcess = new ApplicationProcess
            {
                Author = author,
                CreationDateTimeUtc = creationDateTimeUtc,
                Description = description,
                Drift = drift,
                Hash = String.Empty,
                Id = id,
                Kind = ApplicationProcessKind.AdaptiveVpu,
                Name = name,
                NormalizedName = normalizedName,
                OffsetInNanoseconds = offsetInNanoseconds,
                StepSizeInNanoseconds = this.stepSizeInNanoseconds
            };

            // Features is a protobuf repeated field without a setter, so the list is added to it
            // rather than assigned.
            applicationProcess.Features.Add(features);
            return applicationProcess;
        }

        public override ISimulatorProcess CreateSimulatorProcess(IApplicationEnvironment environment)
        {
            // The host executable is started from the 64-bit binaries folder of the application
            // root.
            IDirectoryAccess simulationSystemDirectory = environment.ApplicationRootDirectory.X64BinaryFilesFolder;

            var simulatorProcess = SimulatorProcessFactory.Instance.CreateHostProcess(
                VpuManagerComponent.ModuleName,
                simulationSystemDirectory,
                ProcessUtilities.VmHost.ProcessNameToStart,
                Identifier,
                CrashBehavior.ShutdownAll,
                this.simulationContext.LogFile);

            return simulatorProcess;
        }

        /// <summary>
        /// Gathers what the host process needs to load the VPU, mixing values from the model, this
        /// instance's logging settings and process-wide static settings. Two different ids go in:
        /// ExecutableApplicationId from the executable application and ProcessId from the target
        /// machine model.
        /// </summary>
        public override LoadData CreateLoadData(IApplicationEnvironment environment)
        {
            ApplicationEnvironmentData applicationEnvironment = CreateApplicationEnvironmentData(environment);
            BusData bus = CreateBusData();
            // When the bus access manager is disabled this is null, and setting a protobuf message
            // field to null leaves it unset in the sent data.
            BusAccessServiceData busAccessService = LocalSettings.IsBusAccessManagerEnabled ? new BusAccessServiceData() : null;
            string executableApplicationId = this.executableApplication.Id.ToString();
            bool isSimulationLoggingEnabled = this.loggingSettings.IsSimulationLoggingEnabled;
            bool isEventTracingEnabled = this.loggingSettings.IsEventTracingEnabled;
            string logFileDirectoryPath = GeneralSettings.LogFileDirectoryPath;
            string processId = this.dataModel.Id.ToString();
            string processName = this.dataModel.Name;
            TargetMachineData targetMachine = CreateTargetMachineData();
            bool enableRemoteAccess = GlobalSettings.IsRemoteAccessEnabled;

            var loadData = new LoadData
            {
                ApplicationEnvironment = applicationEnvironment,
                BaseStepDurationNanos = this.stepSizeInNanoseconds,
                Bus = bus,
                BusAccessService = busAccessService,
                EnableRemoteAccess = enableRemoteAccess,
                ExecutableApplicationId = executableApplicationId,
                IsSimulationLoggingEnabled = isSimulationLoggingEnabled,
                IsEventTracingEnabled = isEventTracingEnabled,
                LogFileDirectoryPath = logFileDirectoryPath,
                ProcessId = processId,
                ProcessName = processName,
                TargetMachine = targetMachine
            };
            
            return loadData;
        }

        /// <summary>
        /// The bus model path comes from the simulation's bus communication master, while the
        /// logging flag comes from this VPU's logging settings.
        /// </summary>
        private BusData CreateBusData()
        {
            var busData = new BusData
            {
                BusCommunicationModelFilePath = this.simulationContext.BusCommunicationMaster.ModelFilePath,
                IsBusLoggingEnabled = this.loggingSettings.IsBusLoggingEnabled
            };
            return busData;
        }

        private TargetMachineData CreateTargetMachineData()
        {
            // A model without an application file list gives no paths, because Add on the protobuf
            // repeated field below does not take null.
            IEnumerable<string> applicationFileNames = this.dataModel.FileReferences.MachineApplicationFiles?.Select(file => file.FullName) ?? Enumerable.Empty<string>();

            var connectionType = GetConnectionType();
            MacRange macRange = GetMacRange();
            uint memorySizeInMegaBytes = this.dataModel.MemorySize;
            uint numberOfCpuCores = this.dataModel.NumberOfCpuCores;

            var targetMachineData = new TargetMachineData
            {
                ApplicationFilePaths = { applicationFileNames },
                ConnectionType = connectionType,
                MacRange = macRange,
                MemorySizeInMegaBytes = memorySizeInMegaBytes,
                NumberOfCpuCores = numberOfCpuCores
            };
            
            return targetMachineData;
        }

        /// <summary>
        /// Maps the model's connection type enum onto the contract enum, including the spelling
        /// changes MAC to Mac and RACI to Raci.
        /// </summary>
        private ConnectionType GetConnectionType()
        {
            var connectionType = this.dataModel.HypervisorConnectionSettings.ConnectionType;
            switch (connectionType)
            {
                case DataModel.ConnectionType.Digital:
                    return ConnectionType.Digital;
                case DataModel.ConnectionType.Bitmap:
                    return ConnectionType.Bitmap;
                case DataModel.ConnectionType.MAC:
                    return ConnectionType.Mac;
                case DataModel.ConnectionType.RACI:
                    return ConnectionType.Raci;
                default:
                    // Any model value not listed makes load data creation fail, instead of sending
                    // a default connection type.
                    throw new ArgumentOutOfRangeException(nameof(connectionType), connectionType, null);
            }
        }

        /// <summary>
        /// Builds the key and value pairs attached to the process record. At present it holds a
        /// single entry.
        /// </summary>
        private List<ApplicationProcessFeature> GetFeatures()
        {
            var features = new List<ApplicationProcessFeature>();

            // Local function that captures the features list, so each call appends to the list
            // returned below.
            void AddFeature(string key, string value)
            {
                features.Add(new ApplicationProcessFeature
                {
                    Key = key,
                    Value = value
                });
            }
            
            // Invariant culture keeps the same text in every locale. For example, a step size of
            // 0.001 stays "0.001" and does not become "0,001" on a machine that uses a decimal
            // comma.
            AddFeature("Step Size", this.dataModel.StepSize.ToString(CultureInfo.InvariantCulture));

            return features;
        }

        /// <summary>
        /// Returns null when the model has no MAC range, which leaves MacRange unset in the target
        /// machine data.
        /// </summary>
        private MacRange GetMacRange()
        {
            var macRange = this.dataModel.HypervisorConnectionSettings.MacRange;

            if (macRange != null)
            {
                // ByteString.CopyFrom takes its own copy of the bytes, so later changes to the
                // model's range do not reach the message.
                return new MacRange
                {
                    Value = ByteString.CopyFrom(macRange.ToArray())
                };
            }

            return null;
        }
    }
}
