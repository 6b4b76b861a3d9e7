/*
 * Triggers a batch of Vpu objects in two phases: every one begins its trigger before any ends.
 * Each one whose end reports a next time is queued in the simulation command for that time.
 */
using System;
using System.Collections.Generic;

using torneTec.Veos.Libraries.SimulationCore.Timers;

namespace torneTec.Veos.Components.VpuManager.Internal.SimCommands
{
    internal sealed class Vpus
    {
        public void Add(VpuBase vpu)
        {
            lock (vpus)
            {
                vpus.Add(vpu);
            }
        }

        public void Trigger()
        {
            lock (vpus)
            {
                if (vpus.Count == 0)
                {
                    return;
                }

                foreach (VpuBase vpu in vpus)
                {
                    vpu.BeginTrigger();
                }

                List<Exception> exceptions = null;

                // Failures from ending are collected so every remaining Vpu still ends, then
                // rethrown together as one AggregateException.
                foreach (VpuBase vpu in vpus)
                {
                    try
                    {
                        SimulationTime endTime = vpu.EndTrigger();
                        if (!endTime.IsNoTime)
                        {
                            // A NoTime result leaves the Vpu out of any later command.
                            vpu.SimulationContext.GetSimCommand(endTime).Vpus.Add(vpu);
                        }
                    }
                    catch (Exception exception)
                    {
                        (exceptions ?? (exceptions = new List<Exception>())).Add(exception);
                    }
                }

                if (exceptions != null)
                {
                    throw new AggregateException(exceptions);
                }
            }
        }

        private readonly List<VpuBase> vpus = new List<VpuBase>(128);
    }
}
