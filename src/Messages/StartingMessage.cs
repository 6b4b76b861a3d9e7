/*
 * Info message with code 3, value-only format and the unit name; GenericVpu.Start sends it.
 */
namespace torneTec.Veos.Components.VpuManager.Messages
{
  using torneTec.Veos.Libraries.VeosCore.MessageHandling;

  internal sealed class StartingMessage : VpuManagerMessage
  {
    public StartingMessage(string vpuName)
    {
      MessageCode = 3;
      DialogFormat = DialogFormat.ValueOnly;
      Severity = Severity.Info;
      AddParameter(vpuName);
    }
  }
}
