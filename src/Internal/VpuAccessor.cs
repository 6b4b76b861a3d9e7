using System;
using torneTec.Veos.Common.Libraries.VeosCore;
using torneTec.Veos.Components.SimulationModuleManager;
using torneTec.Veos.Components.SimulationModuleManager.Exceptions;

namespace torneTec.Veos.Components.VpuManager.Internal
{
    /// <summary>
    /// Accessor to the OSIM part of a VPU.
    /// </summary>
    internal class VpuAccessor : AccessorBase
    {
        /// <summary>
        /// Name of the pre-init symbol used in OSIM.
        /// </summary>
        private const string OsimPreInitVpuSymbolName = "Osim_PreInitVpu";

        /// <summary>
        /// Name of the target base address symbol used in OSIM.
        /// </summary>
        private const string OsimTargetAddressBaseSymbolName = "Osim_TargetAddressBase";

        /// <summary>
        /// Name of the Application ID symbol used in OSIM.
        /// </summary>
        private const string OsimApplicationIdSymbolName = "Osim_ApplicationId";

        /// <summary>
        /// Name of the current simulation time symbol used in OSIM.
        /// </summary>
        private const string OsimCurrentSimulationTimeSymbolName = "Osim_CurrentSimulationTime";

        /// <summary>
        /// Name of the init symbol used in OSIM.
        /// </summary>
        private const string OsimInitVpuSymbolName = "Osim_InitVpu";

        /// <summary>
        /// Name of the trigger symbol used in OSIM.
        /// </summary>
        private const string OsimTriggerVpuSymbolName = "Osim_TriggerVpu";

        /// <summary>
        /// Name of the shutdown symbol used in OSIM.
        /// </summary>
        private const string OsimShutdownVpuSymbolName = "Osim_ShutdownVpu";

        /// <summary>
        /// Name of the release symbol used in OSIM.
        /// </summary>
        private const string OsimReleaseVpuSymbolName = "Osim_ReleaseVpu";

        /// <summary>
        /// Name of the initCompleted symbol used in OSIM.
        /// </summary>
        private const string OsimInitCompletedSymbolName = "Osim_InitCompleted";

        /// <summary>
        /// Name of the simulation frame init symbol used in OSIM.
        /// </summary>
        private const string OsimInitSimulationFrameSymbolName = "Osim_InitSimulationFrame";

        /// <summary>
        /// Address of the init function to initialize VPU specific internals beside module initialization by TargetLink code.
        /// </summary>
        private uint osimPreInitVpuAddress;

        /// <summary>
        /// Address of the target base address which is needed by OSIM to compute the final addresses.
        /// </summary>
        private uint osimTargetAddressBaseAddress;

        /// <summary>
        /// Address of the Application Id from OSIM, needed by smart feature managers
        /// </summary>
        private uint osimApplicationIdAddress;

        /// <summary>
        /// Address of the current simulation time from OSIM, needed by smart feature managers
        /// </summary>
        private uint osimCurrentSimulationTimeAddress;

        /// <summary>
        /// Address of the init function to initialize application code.
        /// </summary>
        private uint osimInitVpuAddress;

        /// <summary>
        /// Address of the trigger function to call the application code.
        /// </summary>
        private uint osimTriggerVpuAddress;

        /// <summary>
        /// Address of the shutdown function to shut down application code.
        /// </summary>
        private uint osimShutdownVpuAddress;

        /// <summary>
        /// Address of the release function to do final reset actions.
        /// </summary>
        private uint osimReleaseVpuAddress;

        /// <summary>
        /// Address of the varible indicating if init of the VPU functions was called.
        /// </summary>
        private uint osimInitCompletedAddress;

        /// <summary>
        /// Address of the function initializing a simulation frame.
        /// </summary>
        private uint osimInitSimulationFrameAddress;

        /// <summary>
        /// Is ture if the init of the VPU functions was called.
        /// </summary>
        private bool initCompleted;

        /// <summary>
        /// Gets the simulation time address.
        /// </summary>
        /// <value>
        /// The simulation time address.
        /// </value>
        public uint OsimCurrentSimulationTimeAddress => this.osimCurrentSimulationTimeAddress;

        /// <summary>
        /// Connects this instance to the specified simulation module.
        /// </summary>
        /// <param name="simulationModule">The simulation module.</param>
        public override void Connect(ISimulationModule simulationModule)
        {
            base.Connect(simulationModule);

            this.osimPreInitVpuAddress = this.SimulationModule.SymbolTable.Symbols[OsimPreInitVpuSymbolName].Address;
            this.osimTargetAddressBaseAddress = this.SimulationModule.SymbolTable.Symbols[OsimTargetAddressBaseSymbolName].Address;
            this.osimApplicationIdAddress = this.SimulationModule.SymbolTable.Symbols[OsimApplicationIdSymbolName].Address;
            this.osimCurrentSimulationTimeAddress = this.SimulationModule.SymbolTable.Symbols[OsimCurrentSimulationTimeSymbolName].Address;
            this.osimInitVpuAddress = this.SimulationModule.SymbolTable.Symbols[OsimInitVpuSymbolName].Address;
            this.osimTriggerVpuAddress = this.SimulationModule.SymbolTable.Symbols[OsimTriggerVpuSymbolName].Address;
            this.osimShutdownVpuAddress = this.SimulationModule.SymbolTable.Symbols[OsimShutdownVpuSymbolName].Address;
            this.osimReleaseVpuAddress = this.SimulationModule.SymbolTable.Symbols[OsimReleaseVpuSymbolName].Address;
            this.osimInitCompletedAddress = this.SimulationModule.SymbolTable.Symbols[OsimInitCompletedSymbolName].Address;
            // Cleared so that the first trigger after connecting runs init.
            this.initCompleted = false;
        }

        /// <summary>
        /// Disconnects this instance from the simulation module.
        /// </summary>
        public override void Disconnect()
        {
            this.osimPreInitVpuAddress = 0U;
            this.osimTargetAddressBaseAddress = 0U;
            this.osimApplicationIdAddress = 0U;
            this.osimCurrentSimulationTimeAddress = 0U;
            this.osimInitVpuAddress = 0U;
            this.osimTriggerVpuAddress = 0U;
            this.osimShutdownVpuAddress = 0U;
            this.osimReleaseVpuAddress = 0U;
            this.osimInitCompletedAddress = 0U;
            this.initCompleted = false;
        }

        /// <summary>
        /// Calls the Osim_PreInitVpu API function.
        /// </summary>
        public void CallOsimPreInitVpu()
        {
            try
            {
                // The catch only rethrows, so execution errors pass to the caller unchanged. The
                // same holds for the other calls below.
                this.SimulationModule.CallTargetFunction(this.osimPreInitVpuAddress);
            }
            catch (SimulationModuleExecutionException)
            {
                throw;
            }
        }

        /// <summary>
        /// Sets the Osim_TargetAddressBase value.
        /// </summary>
        public void SetOsimTargetAddressBase()
        {
            // TargetBaseAddress is converted by BitConverter at its own width, while the target
            // value is declared as 32 bits.
            this.SimulationModule.WriteTargetValue(this.osimTargetAddressBaseAddress, BitConverter.GetBytes(this.SimulationModule.TargetBaseAddress), torneTec.Veos.Common.Libraries.VeosTypes.BaseType.Unsigned32Bit);
        }

        /// <summary>
        /// Sets the Osim_ApplicationId value.
        /// </summary>
        /// <param name="applicationId">Id of the application loaded to the VPU.</param>
        public void SetOsimApplicationId(uint applicationId)
        {
            this.SimulationModule.WriteTargetValue(this.osimApplicationIdAddress, BitConverter.GetBytes(applicationId), torneTec.Veos.Common.Libraries.VeosTypes.BaseType.Unsigned32Bit);
        }

        /// <summary>
        /// Sets the Osim_CurrentSimulationTime value.
        /// </summary>
        /// <param name="currentTime">The current Simulation time.</param>
        public void SetOsimCurrentSimulationTime(double currentTime)
        {
            // The double is written as its raw 8 bytes in host byte order, without a declared base
            // type.
            this.SimulationModule.WriteByteArray(this.osimCurrentSimulationTimeAddress, BitConverter.GetBytes(currentTime), 0, sizeof(double));
        }

        /// <summary>
        /// Calls the target OSIM_InitVpu function.
        /// </summary>
        /// <returns>True if the init succeeds.</returns>
        public bool CallOsimInitVpu()
        {
            try
            {
                this.SimulationModule.CallTargetFunction(this.osimInitVpuAddress);
                var initCompleted = this.SimulationModule.ReadTargetValue(this.osimInitCompletedAddress, torneTec.Veos.Common.Libraries.VeosTypes.BaseType.Bool8Bit);
                // Init counts as successful only if the target set Osim_InitCompleted to a nonzero
                // value. Any nonzero byte is taken as true.
                this.initCompleted = initCompleted[0] != 0;
                return this.initCompleted;
            }
            catch (SimulationModuleExecutionException)
            {
                throw;
            }
        }

        /// <summary>
        /// Calls the target OSIM_TriggerVpu function.
        /// </summary>
        public void CallOsimTrigger()
        {
            try
            {
                // Until init reports completion, every trigger retries init and skips the step.
                // The trigger call only runs after a successful init.
                if (!this.initCompleted && !this.CallOsimInitVpu())
                {
                    return;
                }

                this.SimulationModule.CallTargetFunction(this.osimTriggerVpuAddress);
            }
            catch (SimulationModuleExecutionException)
            {
                throw;
            }
        }

        /// <summary>
        /// Calls the target OSIM_ShutdownVpu function.
        /// </summary>
        public void CallOsimShutdownVpu()
        {
            try
            {
                this.SimulationModule.CallTargetFunction(this.osimShutdownVpuAddress);
            }
            catch (SimulationModuleExecutionException)
            {
                throw;
            }
        }

        /// <summary>
        /// Calls the target OSIM_ReleaseVpu function.
        /// </summary>
        public void CallOsimReleaseVpu()
        {
            try
            {
                this.SimulationModule.CallTargetFunction(this.osimReleaseVpuAddress);
            }
            catch (SimulationModuleExecutionException)
            {
                throw;
            }
        }

        /// <summary>
        /// Calls the OSIM_InitSimulationFrame function.
        /// </summary>
        public void CallOsimInitSimulationFrame()
        {
            try
            {
                // Resolved on each call, not in Connect, so a module without this symbol fails
                // only when a frame init is requested.
                this.osimInitSimulationFrameAddress = this.SimulationModule.SymbolTable.Symbols[OsimInitSimulationFrameSymbolName].Address;
                this.SimulationModule.CallTargetFunction(this.osimInitSimulationFrameAddress);
            }
            catch (SimulationModuleExecutionException)
            {
                throw;
            }
        }
    }
}
