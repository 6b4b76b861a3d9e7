using torneTec.Veos.Common.Libraries.VeosCore;
using torneTec.Veos.Components.SimulationModuleManager;

namespace torneTec.Veos.Components.VpuManager.Internal
{
    /// <summary>
    /// Accessor to the Osim API of a VPU.
    /// </summary>
    internal class OsimApiAccessor : AccessorBase
    {
        /// <summary>
        /// Stop simulation request from VPU stored until ProcessVpuRequest is called.
        /// </summary>
        private bool stopSimulationFromVpu;

        /// <summary>
        /// Pause simulation request from VPU stored until ProcessVpuRequest is called.
        /// </summary>
        private bool pauseSimulationFromVpu;

        /// <summary>
        /// Connects this instance to the specified simulation module.
        /// </summary>
        /// <param name="simulationModule">The simulation module.</param>
        public override void Connect(ISimulationModule simulationModule)
        {
            base.Connect(simulationModule);

            // Only the callback is registered; no symbols are resolved for this accessor.
            this.RegisterTargetCallback((CallbackService)CallbackServices.OsimApi, this.OsimApiCallback);
        }

        /// <summary>
        /// Processes VPU requests which need to be handled apart from the VPU execution thread.
        /// </summary>
        public void ProcessVpuRequest()
        {
            // A pause is raised before a stop. OsimApiCallback never leaves both flags set,
            // though, because a stop clears any pending pause.
            if (this.pauseSimulationFromVpu == true)
            {
                // Each flag is cleared after the invoke returns, so a request is acted on once per
                // callback.
                VpuManagerComponent.VpuManager.InvokeSimulationPause();
                this.pauseSimulationFromVpu = false;
            }

            if (this.stopSimulationFromVpu == true)
            {
                VpuManagerComponent.VpuManager.InvokeSimulationStop();
                this.stopSimulationFromVpu = false;
            }
        }

        /// <summary>
        /// Disconnects this instance from the simulation module.
        /// </summary>
        public override void Disconnect()
        {
        }

        /// <summary>
        /// Handles the Osim API callback.
        /// </summary>
        /// <param name="simulationModule">The simulation module which invoked the callback (not used here).</param>
        /// <param name="id">The id of the called function.</param>
        private void OsimApiCallback(ISimulationModule simulationModule, uint id)
        {
            // Id 0 means stop. It overrides a pending pause, because only the stop needs to run.
            if (id == 0)
            {
                this.stopSimulationFromVpu = true;
                this.pauseSimulationFromVpu = false;
                SimulatorOutput.WriteLine("VpuManager", "Stop simulation request received from VPU target.", OutputMode.Info);
            }

            // Id 1 means pause. It is ignored while a stop is pending, so it cannot undo a stop.
            // Other ids only finish the callback.
            if (id == 1 && !this.stopSimulationFromVpu)
            {
                this.pauseSimulationFromVpu = true;
                SimulatorOutput.WriteLine("VpuManager", "Pause simulation request received from VPU target.", OutputMode.Info);
            }

            // Requests are only recorded here. They are acted on later in ProcessVpuRequest,
            // outside the VPU execution thread.
            this.FinishCallback();
        }
    }
}
