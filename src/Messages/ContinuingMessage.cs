/*
 * Info message with code 6, value-only format, whose single parameter is the unit name;
 * GenericVpu.Continue sends it.
 */
namespace torneTec.Veos.Components.VpuManager.Messages
{
  using torneTec.Veos.Libraries.VeosCore.MessageHandling;

  internal sealed class ContinuingMessage : VpuManagerMessage
  {
    public ContinuingMessage(string vpuName)
    {
      MessageCode = 6;
      DialogFormat = DialogFormat.ValueOnly;
      Severity = Severity.Info;
      AddParameter(vpuName);
    }
  }
}
