/*
 * Runs one global simulation step at a fixed trigger time for every VPU registered with it, each
 * VPU carrying step and/or bus flags. AddStepTrigger and AddBusTrigger take a lock on the trigger
 * list and create a VpuStepTriggers entry on first use. Each entry is kept in a list for ordered
 * iteration and in a dictionary for lookup by VPU. Trigger advances the shared SimulationContext
 * time and tick counter and brackets the VPU steps with the bus master's PreStep and PostStep. It
 * begins every VPU's step before ending any, then schedules the next global step time returned by
 * the bus master.
 */
using System;
using System.Collections.Generic;
using torneTec.Veos.Contracts.HostAccess;
using torneTec.Veos.Libraries.SimulationCore.SimCommands;
using torneTec.Veos.Libraries.SimulationCore.SimTrace;
using torneTec.Veos.Libraries.SimulationCore.Timers;

namespace torneTec.Veos.Components.VpuManager.Internal.SimCommands
{
    internal sealed class VpuSimCommand : SimCommand
    {
        readonly SimulationContext simulationContext;
        /// <summary>
        /// Ordered entries that Trigger iterates; this list must stay in step with
        /// vpuStepTriggersIndex, which maps each VPU to the same entry object.
        /// </summary>
        readonly List<VpuStepTriggers> vpuStepTriggers = new List<VpuStepTriggers>(16);
        readonly Dictionary<GenericVpu, VpuStepTriggers> vpuStepTriggersIndex = new Dictionary<GenericVpu, VpuStepTriggers>(16);

        public VpuSimCommand(SimulationTime triggerTime, SimulationContext simulationContext)
            : base(triggerTime, SimCommandKind.Standard)
        {
            this.simulationContext = simulationContext;
        }

        /// <summary>
        /// Creates the command already holding one VPU with the given flags, registered in both the
        /// list and the index.
        /// </summary>
        public VpuSimCommand(SimulationTime triggerTime, SimulationContext simulationContext, GenericVpu vpu, StepFlags stepFlags)
            : base(triggerTime, SimCommandKind.Standard)
        {
            this.simulationContext = simulationContext;
            var stepTriggers = new VpuStepTriggers(vpu, stepFlags);
            vpuStepTriggers.Add(stepTriggers);
            vpuStepTriggersIndex.Add(vpu, stepTriggers);
        }

        private bool Triggered { get; set; }

        public void AddStepTrigger(GenericVpu vpu)
        {
            // The list doubles as the lock object for every registration change.
            lock (vpuStepTriggers)
            {
                // Creates the VPU's entry if it is missing, then ORs in the Step flag, so repeated
                // calls still leave a single entry.
                GetVpuStepTriggers(vpu).AddStepFlags(StepFlags.Step);
            }
        }

        public void RemoveStepTrigger(GenericVpu vpu)
        {
            lock (vpuStepTriggers)
            {
                // A VPU without an entry is ignored, and only the Step bit is cleared, so a
                // pending Bus trigger for the same VPU survives.
                if (vpuStepTriggersIndex.TryGetValue(vpu, out VpuStepTriggers stepTrigger))
                {
                    stepTrigger.RemoveStepTrigger();
                }
            }
        }

        public void AddBusTrigger(GenericVpu vpu)
        {
            lock (vpuStepTriggers)
            {
                GetVpuStepTriggers(vpu).AddStepFlags(StepFlags.Bus);
            }
        }

        public override void Trigger()
        {
            using (new ScopedDurationTrace(Categories.Fcu, "Trigger", Priority.TriggerTime))
            {
                Triggered = true;

                // Clean
                simulationContext.RemoveSimCommand(Priority.TriggerTime);
                // Time moves to this command's trigger time before any VPU steps, and the tick
                // counter grows by one per executed global step.
                simulationContext.CurrentSimulationTime = Priority.TriggerTime;
                simulationContext.GlobalSimulationData.SimulationTickCounter++;

                simulationContext.BusCommunicationMaster.PreStep(Priority.TriggerTime);

                List<Exception> exceptions = null;
                // The count is read once, so entries registered while this command runs are not
                // stepped in this pass.
                int count = vpuStepTriggers.Count;
                // Begin
                for (var i = 0; i < count; ++i)
                {
                    // Every entry's step is begun before any result is collected; a failure is
                    // recorded and the loop continues so the remaining VPUs still start.
                    try
                    {
                        vpuStepTriggers[i].BeginTrigger(Priority.TriggerTime);
                    }
                    catch (Exception e)
                    {
                        (exceptions ?? (exceptions = new List<Exception>())).Add(e);
                    }
                }

                // End
                for (var i = 0; i < count; ++i)
                {
                    // EndTrigger still runs for every entry, and each entry skips itself unless
                    // its own begin phase succeeded.
                    try
                    {
                        vpuStepTriggers[i].EndTrigger();
                    }
                    catch (Exception e)
                    {
                        (exceptions ?? (exceptions = new List<Exception>())).Add(e);
                    }
                }

                // Failures from both phases surface together in one exception, and bus PostStep
                // and rescheduling are then skipped.
                if (exceptions != null)
                {
                    throw new AggregateException(exceptions);
                }

                SimulationTime nextGlobalStepTime = simulationContext.BusCommunicationMaster.PostStep(Priority.TriggerTime);
                // A new command is scheduled only when the bus master reports a strictly later
                // time; PostStep returning the current trigger time schedules nothing.
                if (nextGlobalStepTime > Priority.TriggerTime)
                {
                    simulationContext.AddSimCommand(nextGlobalStepTime);
                }

                SimTraceContext.StepFinished();
            }
        }

        private VpuStepTriggers GetVpuStepTriggers(GenericVpu vpu)
        {
            // Called only under the lock; it lazily creates an entry with no flags, which the
            // caller then sets.
            if (!vpuStepTriggersIndex.TryGetValue(vpu, out VpuStepTriggers stepTriggers))
            {
                stepTriggers = new VpuStepTriggers(vpu);
                vpuStepTriggers.Add(stepTriggers);
                vpuStepTriggersIndex.Add(vpu, stepTriggers);
            }

            return stepTriggers;
        }
    }
}
