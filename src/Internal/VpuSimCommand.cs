using System;

using torneTec.Veos.Common.Libraries.VeosCore;
using torneTec.Veos.Common.Libraries.VeosCore.Collections;
using torneTec.Veos.Common.Libraries.WcfTypes;

namespace torneTec.Veos.Components.VpuManager.Internal
{
    internal class VpuSimCommand : SimCommand
    {
        #region Attributes

        /// <summary>
        /// Static, so it is shared by all VPU commands. Ports are copied once per distinct trigger
        /// time, not once per VPU.
        /// </summary>
        private static double lastTriggerTime;

        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="VpuSimCommand"/> class.
        /// </summary>
        /// <param name="silPilVpu">The vpu.</param>
        /// <param name="priority">Default priority for new sim command.</param>
        public VpuSimCommand(ISilPilVpu silPilVpu, uint priority)
            : base(priority)
        {
            SilPilVpu = silPilVpu;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the VPU associated to this SimCommand.
        /// </summary>
        public ISilPilVpu SilPilVpu { get; private set; }

        #endregion

        #region Public methods

        /// <summary>
        /// Sets the shared trigger time back to 0 so the next run starts comparing against 0.
        /// </summary>
        public static void Reset()
        {
            lastTriggerTime = 0;
        }

        /// <see cref="SimCommand.Trigger"/>
        public override void Trigger(IPriorityQueue<SimCommand> simCommandQueue)
        {
            if (Math.Abs(lastTriggerTime - this.TriggerTime) > 1e-13)
            {
                VpuPortCopier.CopyConnectedPorts();
                lastTriggerTime = this.TriggerTime;
            }

            // The VPU returns its next trigger time. PositiveInfinity means it has none, and the
            // command is not queued again.
            TriggerTime = SilPilVpu.Trigger();

            if (TriggerTime < double.PositiveInfinity)
            {
                // A fresh id is taken before the command is pushed back into the queue.
                RenewId();
                simCommandQueue.Push(this);
            }
        }

        #endregion
    }
}
