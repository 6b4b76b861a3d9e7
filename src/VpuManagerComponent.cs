/*
 * Hosts the VPU manager as a component that provides IVpuManager, consumes
 * ISimulationModuleManager and supplies the module identity every VPU manager message uses. Its
 * two overridden hooks fill static properties: the included VpuManagerPart, and the simulation
 * module manager fetched from the default container. Other code therefore reaches both through the
 * class rather than through an instance.
 */
using torneTec.Veos.Common.Libraries.VeosCore.ComponentFoundation;
using torneTec.Veos.Common.Libraries.VeosTypes;
using torneTec.Veos.Common.Libraries.WcfTypes;
using torneTec.Veos.Components.SimulationModuleManager;
using torneTec.Veos.Components.VpuManager.Internal;
using System.Reflection;

namespace torneTec.Veos.Components.VpuManager
{
    [MultiPortProvider(typeof(IVpuManager))]
    [MultiPortConsumer(typeof(ISimulationModuleManager))]
    public class VpuManagerComponent : ComponentBase
    {
        /// <summary>
        /// Name of Module. Used for Log messages.
        /// </summary>
        internal const string ModuleName = "VpuManager";

        /// <summary>
        /// Main ModuleNumber
        /// </summary>
        internal const int MainModuleNumber = 99;

        /// <summary>
        /// SubModuleNumber
        /// </summary>
        internal const int SubModuleNumber = 800;

        /// <summary>
        /// These properties are static, so each component instance whose hooks run overwrites the
        /// value, and both stay null until their hook has run.
        /// </summary>
        internal static VpuManagerPart VpuManager { get; private set; }
        internal static ISimulationModuleManager SimulationModuleManager { get; private set; }

        protected override void ConnectRequiredInternal()
        {
            SimulationModuleManager = ComponentContainer.Default.GetProvidedComponentPart<ISimulationModuleManager>(false);
        }

        protected override void CreateParts()
        {
            VpuManager = CreateIncludedComponentPart<VpuManagerPart>();
        }
    }
}
