/*
 * Info message with code 7, value-only format and the unit name. GenericVpu.Shutdown sends it
 * before calling the host.
 */
namespace torneTec.Veos.Components.VpuManager.Messages
{
  using torneTec.Veos.Libraries.VeosCore.MessageHandling;

  internal sealed class ShuttingDownMessage : VpuManagerMessage
  {
    public ShuttingDownMessage(string vpuName)
    {
      MessageCode = 7;
      DialogFormat = DialogFormat.ValueOnly;
      Severity = Severity.Info;
      AddParameter(vpuName);
    }
  }
}
