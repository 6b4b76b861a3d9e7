/*
 * Info message with code 5, value-only format and the unit name; GenericVpu.Pause sends it.
 */
namespace torneTec.Veos.Components.VpuManager.Messages
{
  using torneTec.Veos.Libraries.VeosCore.MessageHandling;

  internal sealed class PausingMessage : VpuManagerMessage
  {
    public PausingMessage(string vpuName)
    {
      MessageCode = 5;
      DialogFormat = DialogFormat.ValueOnly;
      Severity = Severity.Info;
      AddParameter(vpuName);
    }
  }
}
