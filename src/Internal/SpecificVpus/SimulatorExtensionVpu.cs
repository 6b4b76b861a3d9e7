/*
 * Describes a simulator extension application to the VPU manager. It builds the ApplicationProcess
 * record, starts an x64 host process, and assembles the LoadData sent to that host. The step size
 * is converted to nanoseconds once in the constructor and reused both for the process record and
 * for the extension data's base step duration. CreateLoadData gathers environment paths, bus
 * settings, logging switches and a SimulatorExtensionData. That data flattens the model's ports,
 * signal groups and bus connectors into path-named signal tables and converts their extension data
 * trees into ExtensionElement messages.
 */
using System.Collections.Generic;
using System.Linq;
using torneTec.Veos.Components.ApplicationCoreServices.Environment;
using torneTec.Veos.Components.VpuManager.Messages;
using torneTec.Veos.Contracts.DataContracts;
using torneTec.Veos.Contracts.HostAccess;
using torneTec.Veos.Contracts.VeosKernel;
using torneTec.Veos.Libraries.DataModel;
using torneTec.Veos.Libraries.SimulationCore;
using torneTec.Veos.Libraries.SimulationCore.Processes;
using torneTec.Veos.Libraries.SimulationCore.Timers;
using Google.Protobuf.WellKnownTypes;
using Timestamp = Google.Protobuf.WellKnownTypes.Timestamp;
using ApplicationProcessKind = torneTec.Veos.Contracts.VeosKernel.ApplicationProcessKind;

namespace torneTec.Veos.Components.VpuManager.Internal.SpecificVpus
{
    internal sealed class SimulatorExtensionVpu : SpecificVpuBase
    {
        readonly IExecutableApplication executableApplication;
        readonly ISimulatorExtension dataModel;
        readonly SimulationContext simulationContext;
        readonly Libraries.SimulationCore.Config.LoggingSettings loggingSettings;
        /// <summary>
        /// Nanosecond step size, or -1 when the data model has no step size.
        /// </summary>
        readonly long stepSizeInNanoseconds;

        public SimulatorExtensionVpu(IExecutableApplication executableApplication, ISimulatorExtension dataModel,
            SimulationContext simulationContext, Libraries.SimulationCore.Config.LoggingSettings loggingSettings)
        {
            this.executableApplication = executableApplication;
            this.dataModel = dataModel;
            this.simulationContext = simulationContext;
            this.loggingSettings = loggingSettings;

            // Computed here so that an out-of-range step size fails during construction with the
            // base class's VeosCoreException.
            stepSizeInNanoseconds = GetStepSizeInNanoseconds();

            Identifier = dataModel.FileSystemIdentifier;
        }

        public override string Identifier { get; }

        public override bool ShowNotRespondingMessage => true;

        public override ApplicationProcess CreateApplicationProcess()
        {
            string author = dataModel.MetaData.Author;
            Timestamp creationDateTimeUtc = Timestamp.FromDateTime(dataModel.MetaData.CreationDateTimeUtc);
            string description = dataModel.MetaData.Description;
            // Drift and offset default to 0 when the runtime configuration has no value.
            double drift = dataModel.RuntimeConfiguration.Value?.Drift ?? 0;
            IEnumerable<ApplicationProcessFeature> features = GetFeatures();
            string id = dataModel.Id.ToString();
            string name = dataModel.Name;
            string normalizedName = dataModel.FileSystemIdentifier;
            double offsetInSeconds = dataModel.RuntimeConfiguration.Value?.Offset ?? 0;
            // The offset is given in seconds and converted through SimulationTime; for example,
            // 0.5 s gives 500000000 ns.
            long offsetInNanoseconds = SimulationTime.FromSeconds(offsetInSeconds).TotalNanoseconds;

            return new ApplicationProcess
            {
                Author = author,
                CreationDateTimeUtc = creationDateTimeUtc,
                Description = description,
                Drift = drift,
                Features = { features },
                Hash = "",
                Id = id,
                Kind = ApplicationProcessKind.SimulatorExtension,
                Name = name,
                NormalizedName = normalizedName,
                OffsetInNanoseconds = offsetInNanoseconds,
                StepSizeInNanoseconds = stepSizeInNanoseconds,
            };
        }

        private List<ApplicationProcessFeature> GetFeatures()
        {
            var features = new List<ApplicationProcessFeature>();

            void AddFeature(string key, string value) => features.Add(new ApplicationProcessFeature { Key = key, Value = value });

            // Invariant culture keeps the text independent of the machine's locale, so 0.001
            // becomes "0.001" rather than "0,001"; an unset step size shows as "-1", matching the
            // -1 nanosecond value.
            AddFeature("Step Size", dataModel.StepSize?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-1");

            return features;
        }

        public override ISimulatorProcess CreateSimulatorProcess(IApplicationEnvironment environment)
        {
            var binaryFilesPath = environment.ApplicationRootDirectory.X64BinaryFilesFolder;
            // The host is started from the x64 binaries folder under this VPU's identifier;
            // crashes are reported as errors, and the simulation context's log file is passed
            // along.
            return SimulatorProcessFactory.Instance.CreateHostProcess(
                VpuManagerComponent.ModuleName,
                binaryFilesPath,
                ProcessUtilities.SimulatorExtensionHost.ProcessNameToStart,
                Identifier,
                CrashBehavior.ReportAsError,
                simulationContext.LogFile);
        }

        public override LoadData CreateLoadData(IApplicationEnvironment environment)
        {
            ApplicationEnvironmentData applicationEnvironmentData = CreateApplicationEnvironmentData(environment);
            BusData busData = CreateBusData();
            // Bus access service data is sent only when the local bus access manager setting is
            // on; otherwise the field is left null.
            BusAccessServiceData busAccessServiceData = Libraries.SimulationCore.Config.LocalSettings.IsBusAccessManagerEnabled ? new BusAccessServiceData() : null;
            bool enableRemoteAccess = Libraries.SimulationCore.Config.GlobalSettings.IsRemoteAccessEnabled;
            string executableApplicationId = executableApplication.Id.ToString();
            bool isSimulationLoggingEnabled = loggingSettings.IsSimulationLoggingEnabled;
            bool isEventTracingEnabled = loggingSettings.IsEventTracingEnabled;
            string logFileDirectoryPath = Libraries.SimulationCore.Config.GeneralSettings.LogFileDirectoryPath;
            string processId = dataModel.Id.ToString();
            string processName = dataModel.Name;
            SimulatorExtensionData simulatorExtensionData = CreateSimulatorExtensionData();

            return new LoadData
            {
                ApplicationEnvironment = applicationEnvironmentData,
                Bus = busData,
                BusAccessService = busAccessServiceData,
                EnableRemoteAccess = enableRemoteAccess,
                ExecutableApplicationId = executableApplicationId,
                IsSimulationLoggingEnabled = isSimulationLoggingEnabled,
                IsEventTracingEnabled = isEventTracingEnabled,
                LogFileDirectoryPath = logFileDirectoryPath,
                ProcessId = processId,
                ProcessName = processName,
                SimulatorExtension = simulatorExtensionData,
            };
        }

        private static void AddBusControllersExtensionData(SimulatorExtensionData extensionData, IBusConnectorContainer simulatorExtension)
        {
            foreach (IBusConnector busConnector in simulatorExtension.BusConnectors)
            {
                // Only connectors that carry extension data get an entry, keyed by connector name;
                // because Add is used, a second connector with the same name throws.
                if (busConnector.ExtensionData.HasValue)
                {
                    extensionData.BusControllersExtensionData.Add(busConnector.Name, Convert(busConnector.ExtensionData.Value));
                }
            }
        }

        private static void AddSignalsRecursively(SimulatorExtensionData extensionData, string prefix, IPortContainer portContainer)
        {
            // Walks ports and port groups depth-first, extending the slash-separated path with
            // each name before descending.
            foreach (IPort port in portContainer.Ports)
            {
                AddSignalsRecursively(extensionData, Concat(prefix, port.Name), port);
            }
            foreach (IPortGroup portGroup in portContainer.PortGroups)
            {
                AddSignalsRecursively(extensionData, Concat(prefix, portGroup.Name), portGroup);
            }
        }

        private static void AddSignalsRecursively(SimulatorExtensionData extensionData, string prefix, ISignalContainer signalContainer)
        {
            foreach (IInSignal inSignal in signalContainer.InSignals)
            {
                string name = Concat(prefix, inSignal.Name);
                // Names are stored by access index, so a later signal with the same index
                // overwrites the earlier name.
                extensionData.InputSignals[inSignal.AccessIndex] = name;
                if (inSignal.ExtensionData.HasValue)
                {
                    // Extension data for a signal is keyed by its full path rather than by its
                    // access index.
                    extensionData.InputSignalsExtensionData[name] = Convert(inSignal.ExtensionData.Value);
                }
            }
            foreach (IOutSignal outSignal in signalContainer.OutSignals)
            {
                string name = Concat(prefix, outSignal.Name);
                extensionData.OutputSignals[outSignal.AccessIndex] = name;
                if (outSignal.ExtensionData.HasValue)
                {
                    extensionData.OutputSignalsExtensionData[name] = Convert(outSignal.ExtensionData.Value);
                }
            }
            foreach (ISignalGroup signalGroup in signalContainer.SignalGroups)
            {
                // Nested signal groups add another path level; for example, group "G" under root
                // port "P" yields a signal "x" named "P/G/x".
                AddSignalsRecursively(extensionData, Concat(prefix, signalGroup.Name), signalGroup);
            }
        }

        private static string Concat(string prefix, string name)
        {
            // The empty root prefix yields the bare name, so top-level names carry no leading
            // slash; ("A", "B") gives "A/B".
            return prefix == "" ? name : prefix + "/" + name;
        }

        private static ExtensionElement Convert(ISimulationObject element)
        {
            var e = new ExtensionElement();
            // Dispatches on the runtime kind; an object that is none of the three leaves the
            // element with no value set.
            if (element is IExtensionPrimitive primitiveValue)
            {
                e.Primitive = Convert(primitiveValue);
            }
            else if (element is IExtensionDataList listValue)
            {
                e.List = Convert(listValue);
            }
            else if (element is IExtensionDataDictionary mapValue)
            {
                e.Map = Convert(mapValue);
            }
            return e;
        }

        private static ExtensionPrimitive Convert(IExtensionPrimitive primitive)
        {
            var e = new ExtensionPrimitive();
            // Dispatches on the IConvertible type code. Signed integers go to IntValue, unsigned
            // ones and Char go to UintValue, Single and Double go to FloatValue, and DateTime and
            // String go to StringValue.
            var typeCode = primitive.Value.GetTypeCode();
            switch (typeCode)
            {
                case System.TypeCode.Boolean:
                    e.BoolValue = primitive.Value.ToBoolean(null);
                    break;
                case System.TypeCode.Char:
                    e.UintValue = primitive.Value.ToChar(null);
                    break;
                case System.TypeCode.SByte:
                    e.IntValue = primitive.Value.ToSByte(null);
                    break;
                case System.TypeCode.Byte:
                    e.UintValue = primitive.Value.ToByte(null);
                    break;
                case System.TypeCode.Int16:
                    e.IntValue = primitive.Value.ToInt16(null);
                    break;
                case System.TypeCode.UInt16:
                    e.UintValue = primitive.Value.ToUInt16(null);
                    break;
                case System.TypeCode.Int32:
                    e.IntValue = primitive.Value.ToInt32(null);
                    break;
                case System.TypeCode.UInt32:
                    e.UintValue = primitive.Value.ToUInt32(null);
                    break;
                case System.TypeCode.Int64:
                    e.IntValue = primitive.Value.ToInt64(null);
                    break;
                case System.TypeCode.UInt64:
                    e.UintValue = primitive.Value.ToUInt64(null);
                    break;
                case System.TypeCode.Single:
                    e.FloatValue = primitive.Value.ToSingle(null);
                    break;
                case System.TypeCode.Double:
                    e.FloatValue = primitive.Value.ToDouble(null);
                    break;
                case System.TypeCode.DateTime:
                    e.StringValue = primitive.Value.ToString(null);
                    break;
                case System.TypeCode.String:
                    e.StringValue = primitive.Value.ToString(null);
                    break;
                default:
                    // Any other type code, such as Decimal or DBNull, stops the whole conversion
                    // with an exception.
                    throw new System.InvalidOperationException($"Type code {typeCode} is not supported.");
            }
            return e;
        }

        private static ExtensionList Convert(IExtensionDataList list)
        {
            var e = new ExtensionList();
            // Elements are converted recursively and keep their list order.
            foreach (IExtensionElement element in list.Values)
            {
                e.List.Add(Convert(element));
            }
            return e;
        }

        private static ExtensionMap Convert(IExtensionDataDictionary map)
        {
            var e = new ExtensionMap();
            foreach (var element in map.Values)
            {
                // Each key maps to its recursively converted value; the indexer overwrites rather
                // than throws on a repeated key.
                e.Map[element.Key] = Convert(element.Value);
            }
            return e;
        }

        private SimulatorExtensionData CreateSimulatorExtensionData()
        {
            // The extension type, not the file-system identifier, selects the binary path to load.
            string processIdentifier = dataModel.ExtensionType;
            string binaryFilePath = SimulatorExtensionHelper.GetBinaryFilePath(VpuManagerComponent.ModuleName, processIdentifier);
            string portCommunicationSessionId = GetPortCommunicationSessionId();
            var data = new SimulatorExtensionData
            {
                Identifier = processIdentifier,
                BinaryFilePath = binaryFilePath,
                BaseStepDurationNanos = stepSizeInNanoseconds,
                IsRemoteAccessEnabled = Libraries.SimulationCore.Config.GlobalSettings.IsRemoteAccessEnabled,
                PortCommunicationSessionId = portCommunicationSessionId,
            };

            // Resource files are passed on as full paths.
            data.ResourceFiles.AddRange(dataModel.FileReferences.ResourceFiles.Select(fr => fr.FullName));
            // Signal collection starts at the data model root with an empty path prefix.
            AddSignalsRecursively(data, "", dataModel);
            AddBusControllersExtensionData(data, dataModel);
            // Top-level extension data is optional and stays unset when absent.
            if (dataModel.ExtensionData.HasValue)
            {
                data.ExtensionData = Convert(dataModel.ExtensionData.Value);
            }

            return data;
        }

        private string GetPortCommunicationSessionId()
        {
            // A session ID is passed only when this VPU takes part in port communication;
            // otherwise an empty string is sent.
            if (simulationContext.PortCommunicationMaster.ContainsVpu(dataModel.Id))
            {
                return simulationContext.PortCommunicationMaster.SessionId.ToString();
            }

            return string.Empty;
        }

        private BusData CreateBusData()
        {
            return new BusData
            {
                BusCommunicationModelFilePath = simulationContext.BusCommunicationMaster.ModelFilePath,
                IsBusLoggingEnabled = loggingSettings.IsBusLoggingEnabled,
            };
        }

        private long GetStepSizeInNanoseconds()
        {
            // An unset step size yields -1 without range checking; a set one is converted and
            // range-checked by the base helper.
            if (!dataModel.StepSize.HasValue)
            {
                return -1L;
            }

            return GetStepSizeInNanoseconds(dataModel.StepSize.Value, dataModel.Name);
        }
    }
}
