/*
 * A periodic timer event that reschedules itself. Each Trigger advances its timer, tells the VPU
 * to fire the event at the timer's current global time, and then queues itself into the simulation
 * command for the next global time. Cancel only stops that requeueing, so an occurrence already
 * queued still fires once. A time overflow is reported to the user and rethrown as
 * VeosCoreException.
 */
using torneTec.Veos.Libraries.SimulationCore;
using torneTec.Veos.Libraries.SimulationCore.Exceptions;
using torneTec.Veos.Libraries.SimulationCore.Messages;
using torneTec.Veos.Libraries.SimulationCore.Timers;
using torneTec.Veos.Libraries.VeosCore.Exceptions;


namespace torneTec.Veos.Components.VpuManager.Internal.SimCommands
{
  internal sealed class TriggerEvent
  {
    private readonly VpuBase vpu;
    private readonly IntTimer timer;
    private bool canceled;

    public TriggerEvent(TriggerEventId triggerEventId, VpuBase vpu, IntTimer timer)
    {
      this.TriggerEventId = triggerEventId;
      this.vpu = vpu;
      this.timer = timer;
    }

    public TriggerEventId TriggerEventId { get; }

    public void Trigger()
    {
      try
      {
        this.timer.Step();
      }
      catch (SimulationTimeOverflowException exception)
      {
        string message = exception.CreateMessageForUser($"trigger event time for {this.TriggerEventId.ToString()}");

        new ErrorMessage(message).Submit();
        throw new VeosCoreException(message);
      }

      this.vpu.TriggerTimerEvent(this.TriggerEventId, this.timer.CurrentGlobalTime);

      SimulationTime nextTime = this.timer.NextGlobalTime;

      if (!nextTime.IsNoTime && !this.canceled)
      {
        this.vpu.SimulationContext.GetSimCommand(nextTime).TriggerEvents.Add(this);
      }
    }

    public void Cancel()
    {
      this.canceled = true;
    }
  }
}
