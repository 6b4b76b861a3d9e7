/*
 * Holds the accumulated step and bus flags for one VPU in a global step and performs that VPU's
 * part in two phases. BeginTrigger starts the host step, and EndTrigger reads the VPU's next local
 * step time and either reschedules the VPU or requests a stop.
 */
using torneTec.Veos.Libraries.SimulationCore.Timers;
using torneTec.Veos.Contracts.HostAccess;

namespace torneTec.Veos.Components.VpuManager.Internal.SimCommands
{
    internal sealed class VpuStepTriggers
    {
        StepFlags stepFlags;
        bool fullySucceeded;
        bool triggered;

        public VpuStepTriggers(GenericVpu vpu, StepFlags flags = 0)
        {
            stepFlags = flags;
            Vpu = vpu;
        }

        public GenericVpu Vpu { get; }

        public void AddStepFlags(StepFlags stepFlags)
        {
            // Flags combine bitwise, so adding Step and then Bus keeps both.
            this.stepFlags |= stepFlags;
        }

        public void RemoveStepTrigger()
        {
            stepFlags &= ~StepFlags.Step;
        }

        public void BeginTrigger(SimulationTime globalTriggerTime)
        {
            triggered = true;

            // The VPU's scheduled command is cleared first, even when the step is then skipped.
            Vpu.NextStepSimCommand = null;

            if (stepFlags != 0 && !Vpu.StopRequested)
            {
                Vpu.UpdateCurrentLocalTime(globalTriggerTime);

                Vpu.HostAccessorClient.BeginStep(stepFlags);
                // Set only after BeginStep returns without throwing; it gates EndTrigger.
                fullySucceeded = true;
            }
        }

        public void EndTrigger()
        {
            if (!fullySucceeded)
            {
                return;
            }

            Vpu.NextLocalStepTime = Vpu.HostAccessorClient.EndCommandWithSimTimeResult();

            if (Vpu.StopRequested)
            {
                return;
            }

            var nextGlobalStepTime = Vpu.ConvertVpuLocalToGlobalTime(Vpu.NextLocalStepTime);
            // A no-time result from the conversion means no further step, so the application
            // process is asked to stop.
            if (nextGlobalStepTime.IsNoTime)
            {
                Vpu.RequestApplicationProcessStop();
            }
            else
            {
                Vpu.SimulationContext.UpdateNextStepTrigger(nextGlobalStepTime, Vpu);
            }
        }
    }
}
