using torneTec.Veos.Common.Libraries.VeosCore;
using torneTec.Veos.Components.SimulationModuleManager;
using torneTec.Veos.Components.VpuManager.Messages;

namespace torneTec.Veos.Components.VpuManager.Internal
{
    /// <summary>
    /// Accessor to the Simulation Access Bridge (SAB) of a VPU.
    /// </summary>
    internal class SabAccessor : AccessorBase
    {
        /// <summary>
        /// Name of the switch off symbol used in OSIM.
        /// </summary>
        private const string SabSwitchOffVpuSymbolName = "Osim_SwitchOffVpu";

        /// <summary>
        /// Address of the SAB function to shutdown the VPU.
        /// </summary>
        private uint sabSwitchOffVpuAddress;

        /// <summary>
        /// Initializes a new instance of the <see cref="SabAccessor"/> class.
        /// </summary>
        public SabAccessor()
        {
            // Reset again in Connect, so a reconnected module starts with no pending shutdown.
            this.ShutdownFromVpu = false;
        }

        /// <summary>
        /// Gets a value indicating whether the VPU sent a shutdown from VPU.
        /// </summary>
        public bool ShutdownFromVpu { get; private set; }

        /// <summary>
        /// Connects this instance to the specified simulation module.
        /// </summary>
        /// <param name="simulationModule">The simulation module.</param>
        public override void Connect(ISimulationModule simulationModule)
        {
            base.Connect(simulationModule);
            this.ShutdownFromVpu = false;
            // Resolved so that a missing Osim_SwitchOffVpu symbol makes Connect fail, even though
            // this accessor does not use the address.
            this.sabSwitchOffVpuAddress = this.SimulationModule.SymbolTable.Symbols[SabSwitchOffVpuSymbolName].Address;

            this.RegisterTargetCallback((CallbackService)CallbackServices.Sab, this.SabCallback);
        }

        /// <summary>
        /// Disconnects this instance from the simulation module.
        /// </summary>
        public override void Disconnect()
        {
            // ShutdownFromVpu is not cleared here; only the next Connect clears it.
            this.sabSwitchOffVpuAddress = 0U;
        }

        /// <summary>
        /// Handles the shutdown signal from SAB.
        /// </summary>
        /// <param name="simulationTime">Simulation time of shutdown.</param>
        public void Shutdown(double simulationTime)
        {
            SimulatorOutput.WriteLine("VpuManager", "Shutdown request received from Sab.", OutputMode.Info);
            // The shutdown is forwarded as an off-simulation message instead of being handled
            // directly.
            OffSimMessageForwarder.Submit(new SabShutdown(simulationTime), OffSimMessageType.VpuShutdown);
        }

        /// <summary>
        /// Handles the SAB callback.
        /// </summary>
        /// <param name="simulationModule">The simulation module.</param>
        /// <param name="id">The id of the callback.</param>
        private void SabCallback(ISimulationModule simulationModule, uint id)
        {
            // Any callback id counts as a shutdown request. The flag stays set until the next
            // Connect.
            this.ShutdownFromVpu = true;

            this.FinishCallback();
        }
    }
}
