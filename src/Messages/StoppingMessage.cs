/*
 * Info message with code 4, value-only format and the unit name; GenericVpu.StopPhaseOne sends it.
 */
namespace torneTec.Veos.Components.VpuManager.Messages
{
  using torneTec.Veos.Libraries.VeosCore.MessageHandling;

  internal sealed class StoppingMessage : VpuManagerMessage
  {
    public StoppingMessage(string vpuName)
    {
      MessageCode = 4;
      DialogFormat = DialogFormat.ValueOnly;
      Severity = Severity.Info;
      AddParameter(vpuName);
    }
  }
}
