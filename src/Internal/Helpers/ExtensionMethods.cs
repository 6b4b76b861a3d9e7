/*
 * Real-time testing counts as enabled for a process only when its experiment's RTT service config
 * exists and is enabled and local settings also enable it.
 */
using torneTec.Veos.Libraries.DataModel;
using torneTec.Veos.Libraries.SimulationCore.Config;

namespace torneTec.Veos.Components.VpuManager.Internal.Helpers
{
    internal static class ExtensionMethods
    {
        public static bool IsRealTimeTestingEnabled(this IApplicationProcess process)
        {
            return (process.ExperimentConfiguration.RttService.Value?.Enabled == true) &&
                LocalSettings.IsRealTimeTestingEnabled;
        }
    }
}
