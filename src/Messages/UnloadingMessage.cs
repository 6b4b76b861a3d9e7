/*
 * Info message with code 2, value-only format and the unit name; sent by GenericVpu.Unload.
 */
namespace torneTec.Veos.Components.VpuManager.Messages
{
  using torneTec.Veos.Libraries.VeosCore.MessageHandling;

  internal sealed class UnloadingMessage : VpuManagerMessage
  {
    public UnloadingMessage(string vpuName)
    {
      MessageCode = 2;
      DialogFormat = DialogFormat.ValueOnly;
      Severity = Severity.Info;
      AddParameter(vpuName);
    }
  }
}
