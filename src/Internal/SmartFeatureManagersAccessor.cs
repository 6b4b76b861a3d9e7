using System.Linq;
using torneTec.Veos.Common.Libraries.VeosCore;
using torneTec.Veos.Common.Libraries.VeosObjectModel;
using torneTec.Veos.Components.SimulationModuleManager;
using torneTec.Veos.Libraries.DsCnServicesRp;

namespace torneTec.Veos.Components.VpuManager.Internal
{
    /// <summary>
    /// Accessor to the SmartFeatureManagers of a VPU.
    /// </summary>
    internal class SmartFeatureManagersAccessor : AccessorBase
    {
        /// <summary>
        /// Name of the feature manager init symbol used in OSIM.
        /// </summary>
        private const string FeatureManagersInitSymbolName = "feature_managers_init";

        /// <summary>
        /// Address of the initialization function for the smart feature managers.
        /// </summary>
        private uint featureManagersInitAddress;

        /// <summary>
        /// The smart feature manager configuration of the simulation plug-in.
        /// </summary>
        private ISmartFeatureManagerConfiguration smartFeatureManagerConfiguration;

        /// <summary>
        /// Connects this instance to the specified simulation module.
        /// </summary>
        /// <param name="simulationModule">The simulation module.</param>
        /// <param name="smartFeatureManagerConfiguration">The smart feature managers configuration.</param>
        public void Connect(ISimulationModule simulationModule, ISmartFeatureManagerConfiguration smartFeatureManagerConfiguration)
        {
            base.Connect(simulationModule);

            this.smartFeatureManagerConfiguration = smartFeatureManagerConfiguration;

            // Resolved even when the configuration is null, so a missing init symbol fails Connect
            // regardless of configuration.
            this.featureManagersInitAddress = this.SimulationModule.SymbolTable.Symbols[FeatureManagersInitSymbolName].Address;
        }

        /// <summary>
        /// Initialize smart feature managers of the simulation plug-in
        /// </summary>
        /// <param name="applicationId">The application instance identifier.</param>
        /// <param name="baseStepSize">with in the plug-in configured step size.</param>
        /// <param name="variableDescriptions">The information about the variables of the plug-in configured in the variable description format seeded by that plug-in.</param>
        /// <param name="osimCurrentSimulationTimeAddress">The address of the symbol of the current simulation time</param>
        public void InitializeSmartFeatureManagers(uint applicationId, double baseStepSize, IReadOnlyElementCollection<IFileReference> variableDescriptions, uint osimCurrentSimulationTimeAddress)
        {
            // A null configuration means no smart feature managers. The same guard applies to
            // start, stop and deinit.
            if (this.smartFeatureManagerConfiguration == null)
            {
                return;
            }

            // Call feature manager init to get the target base address
            SimulationModule.CallTargetFunction(this.featureManagersInitAddress);

            // The base address is cast to 32 bits, so any higher bits are dropped.
            var targetAddressBase = (uint)this.SimulationModule.TargetBaseAddress;

            // Init services in ordered sequence MD then DAQ then RTT
            if (this.smartFeatureManagerConfiguration.HasMotionService)
            {
                Services.InitMD(applicationId);
            }

            if (this.smartFeatureManagerConfiguration.HasDsDaq)
            {
                Services.InitDAQ(applicationId, targetAddressBase);
            }

            if (this.smartFeatureManagerConfiguration.HasRealTimeTesting)
            {
                // First throws if RTT is configured but no RTT variable description file is
                // present.
                var rttVariableDescriptionFile = variableDescriptions.First(fileReference => fileReference.FileType == FileType.RttVariableDescription);
                // This turns a module-relative symbol address into a target address. For example,
                // base 0x10000000 plus symbol 0x200 gives 0x10000200. The uint sum wraps on
                // overflow.
                var osimCurrentSimulationTimeAddressOffset = targetAddressBase + osimCurrentSimulationTimeAddress;

                Services.InitRTT(applicationId, 0, 1, targetAddressBase, rttVariableDescriptionFile.Reference.FullName, baseStepSize, osimCurrentSimulationTimeAddressOffset);
            }
        }

        /// <summary>
        /// Starts the smart feature managers.
        /// </summary>
        public void StartSmartFeatureManagers()
        {
            if (this.smartFeatureManagerConfiguration == null)
            {
                return;
            }

            // Start services in ordered sequence MD then DAQ then RTT
            if (this.smartFeatureManagerConfiguration.HasMotionService)
            {
                Services.StartMD();
            }

            if (this.smartFeatureManagerConfiguration.HasDsDaq)
            {
                Services.StartDAQ();
            }

            if (this.smartFeatureManagerConfiguration.HasRealTimeTesting)
            {
                Services.StartRTT();
            }
        }

        /// <summary>
        /// Stops the smart feature managers.
        /// </summary>
        public void StopSmartFeatureManagers()
        {
            if (this.smartFeatureManagerConfiguration == null)
            {
                return;
            }

            // Stop services in ordered sequence RTT then DAQ then MD
            if (this.smartFeatureManagerConfiguration.HasRealTimeTesting)
            {
                Services.StopRTT();
            }

            if (this.smartFeatureManagerConfiguration.HasDsDaq)
            {
                Services.StopDAQ();
            }

            if (this.smartFeatureManagerConfiguration.HasMotionService)
            {
                Services.StopMD();
            }
        }

        /// <summary>
        /// Deinitializes the smart feature managers.
        /// </summary>
        /// <param name="applicationId">The application instance identifier.</param>
        public void DeInitializeSmartFeatureManagers(uint applicationId)
        {
            if (this.smartFeatureManagerConfiguration == null)
            {
                return;
            }

            // Deinit services in ordered sequence RTT then DAQ then MD
            if (this.smartFeatureManagerConfiguration.HasRealTimeTesting)
            {
                Services.DeInitRTT(applicationId);
            }

            if (this.smartFeatureManagerConfiguration.HasDsDaq)
            {
                Services.DeInitDAQ(applicationId);
            }

            if (this.smartFeatureManagerConfiguration.HasMotionService)
            {
                Services.DeInitMD(applicationId);
            }
        }
    }
}
