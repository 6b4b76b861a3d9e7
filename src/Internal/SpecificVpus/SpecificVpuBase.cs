/*
 * Base for the specific VPU kinds. Each subclass supplies its identifier, whether a not-responding
 * message is shown, and factories for its ApplicationProcess record, host process and LoadData.
 * Two shared helpers collect directory paths from the application environment and convert a step
 * size in seconds to nanoseconds. The conversion helper logs a range failure and rethrows it as a
 * VeosCoreException.
 */
using torneTec.Veos.Components.ApplicationCoreServices.Environment;
using torneTec.Veos.Components.VpuManager.Messages;
using torneTec.Veos.Contracts.DataContracts;
using torneTec.Veos.Libraries.DataModel;
using torneTec.Veos.Libraries.VeosCore;
using torneTec.Veos.Libraries.VeosCore.Exceptions;
using torneTec.Veos.Libraries.VeosCore.FileSystem;
using torneTec.Veos.Libraries.VeosCore.MessageHandling;
using torneTec.Veos.Libraries.SimulationCore.Processes;
using torneTec.Veos.Libraries.SimulationCore.Timers;
using torneTec.Veos.Libraries.SimulationCore;
using torneTec.Veos.Contracts.VeosKernel;

namespace torneTec.Veos.Components.VpuManager.Internal.SpecificVpus
{
    internal abstract class SpecificVpuBase
    {
        public abstract string Identifier { get; }

        public abstract bool ShowNotRespondingMessage { get; }

        public abstract ApplicationProcess CreateApplicationProcess();

        public abstract ISimulatorProcess CreateSimulatorProcess(IApplicationEnvironment environment);

        public abstract LoadData CreateLoadData(IApplicationEnvironment environment);

        protected static ApplicationEnvironmentData CreateApplicationEnvironmentData(IApplicationEnvironment environment)
        {
            // Only full paths are copied, taken from the user settings, temporary, tools and
            // simulator extensions folders.
            string globalUserSettingsDirectory = environment.GlobalUserSettingsDirectory.FullPath;
            string temporaryDirectory = environment.TemporaryDirectory.FullPath;
            string toolsDirectory = environment.ApplicationRootDirectory.ToolsFolder.FullPath;
            string simulatorExtensionsDirectory = environment.ApplicationRootDirectory.SimulatorExtensionsFolder.FullPath;

            return new ApplicationEnvironmentData
            {
                GlobalUserSettingsDirectory = globalUserSettingsDirectory,
                TemporaryDirectory = temporaryDirectory,
                ToolsDirectory = toolsDirectory,
                SimulatorExtensionsDirectory = simulatorExtensionsDirectory,
            };
        }

        protected static long GetStepSizeInNanoseconds(double stepSize, string vpuName)
        {
            try
            {
                // For example, 0.001 s converts to 1000000 ns.
                var stepSizeInSimulationTime = SimulationTime.FromSeconds(stepSize);
                return stepSizeInSimulationTime.TotalNanoseconds;
            }
            catch (System.ArgumentOutOfRangeException)
            {
                // The range failure is submitted as a StepSizeOutOfRangeMessage naming the value
                // and the VPU, and the returned message text becomes the exception message.
                string exceptionMessage = LogHelper.SubmitMessage(new StepSizeOutOfRangeMessage(stepSize, vpuName));
                throw new VeosCoreException(exceptionMessage);
            }
        }
    }
}
