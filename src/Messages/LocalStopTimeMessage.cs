/*
 * Info message with code 10, extended format, carrying the local stop time and then the unit name.
 */
namespace torneTec.Veos.Components.VpuManager.Messages
{
  using torneTec.Veos.Libraries.SimulationCore.Timers;
  using torneTec.Veos.Libraries.VeosCore.MessageHandling;

  internal sealed class LocalStopTimeMessage : VpuManagerMessage
  {
    public LocalStopTimeMessage(SimulationTime localStopTime, string vpuName)
    {
      MessageCode = 10;
      DialogFormat = DialogFormat.Extended;
      Severity = Severity.Info;
      // GenericVpu sends this only for drifting units, from StopPhaseTwo.
      AddParameter(localStopTime);
      AddParameter(vpuName);
    }
  }
}
