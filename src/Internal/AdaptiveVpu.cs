/*
 * Represents a target machine as a VPU that runs in its own host process. The constructor turns
 * the machine's data model into a data-contract application process and into load data from the
 * DomainObjectFactory, then passes both to the base class with a fixed process name.
 * CreateSimulatorProcess starts that host from the x64 binaries folder. KillAll ends hosts by the
 * same name through the same factory.
 */
using System;
using System.Globalization;
using torneTec.Veos.Components.ApplicationCoreServices.Environment;
using torneTec.Veos.Contracts.VeosKernel;
using torneTec.Veos.Libraries.DataModel;
using torneTec.Veos.Libraries.SimulationCore.Processes;

namespace torneTec.Veos.Components.VpuManager.Internal
{
    internal sealed class AdaptiveVpu : VpuBase
    {
        /// <summary>
        /// CreateSimulatorProcess and KillAll must use the same name, because KillAll finds hosts
        /// by name.
        /// </summary>
        private const string ProcessNameConstant = "VeosVmHost";

        /// <summary>
        /// The process description comes from a static helper because no instance exists yet when
        /// the base constructor runs. The target-machine overload of CreateLoadData does not move
        /// the factory's DAQ or RTT counters.
        /// </summary>
        public AdaptiveVpu(ITargetMachine targetMachine, DomainObjectFactory domainObjectFactory,
            SimulationContext simulationContext)
            : base(CreateDataContractsApplicationProcess(targetMachine), domainObjectFactory.CreateLoadData(targetMachine),
                ProcessNameConstant, targetMachine.FileSystemIdentifier, simulationContext)
        {
        }

        public override string TypeDisplayName { get; } = "target machine";

        protected override TimeSpan AbortionTimeout { get; } = TimeSpan.FromSeconds(5);

        /// <summary>
        /// This method is static, so host processes can be ended without creating any VPU instance.
        /// </summary>
        public static void KillAll()
        {
            SimulatorProcessFactory.Instance.KillAll(ProcessNameConstant);
        }

        protected override ISimulatorProcess CreateSimulatorProcess(string fileSystemIdentifier)
        {
            // The host binary always comes from the x64 binaries folder, whatever the target
            // machine is.
            var hostBinaryDirectory = VpuManagerComponent.ApplicationCoreServices.ApplicationEnvironment.ApplicationRootDirectory.X64BinaryFilesFolder;
            return SimulatorProcessFactory.Instance.CreateHostProcess(hostBinaryDirectory, ProcessNameConstant,
                fileSystemIdentifier);
        }

        /// <summary>
        /// Hash stays empty and drift and offset stay zero for target machines. The Guid id becomes
        /// its string form, and NormalizedName reuses the file system identifier.
        /// </summary>
        private static ApplicationProcess CreateDataContractsApplicationProcess(ITargetMachine targetMachine)
        {
            var applicationProcess =
                new ApplicationProcess
                {
                    Author = targetMachine.MetaData.Author,
                    CreationDateTimeUtc = Google.Protobuf.WellKnownTypes.Timestamp.FromDateTime(targetMachine.MetaData.CreationDateTimeUtc),
                    Description = targetMachine.MetaData.Description,
                    Drift = 0.0d,
                };
            applicationProcess.Features.Add(GetFeatures(targetMachine));
            applicationProcess.Hash = string.Empty;
            applicationProcess.Id = targetMachine.Id.ToString();
            applicationProcess.Name = targetMachine.Name;
            applicationProcess.NormalizedName = targetMachine.FileSystemIdentifier;
            applicationProcess.OffsetInNanoseconds = 0;
            applicationProcess.Type = ApplicationProcessType.Vm;
            return applicationProcess;
        }

        /// <summary>
        /// This yields a single feature. The invariant culture writes a step size of 0.001 as
        /// "0.001" on every locale, never "0,001".
        /// </summary>
        private static System.Collections.Generic.IEnumerable<ApplicationProcessFeature> GetFeatures(ITargetMachine targetMachine)
        {
            var features = new System.Collections.Generic.List<ApplicationProcessFeature>();

            void AddFeature(string key, string value) =>
                features.Add(new ApplicationProcessFeature { Key = key, Value = value });

            AddFeature("Base Step Size", targetMachine.StepSize.ToString(CultureInfo.InvariantCulture));

            return features;
        }
    }
}
