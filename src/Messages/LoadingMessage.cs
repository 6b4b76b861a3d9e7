/*
 * Info message with code 1, value-only format and the unit name. GenericVpu.LoadPhaseOne sends it.
 */
namespace torneTec.Veos.Components.VpuManager.Messages
{
  using torneTec.Veos.Libraries.VeosCore.MessageHandling;

  internal sealed class LoadingMessage : VpuManagerMessage
  {
    public LoadingMessage(string vpuName)
      : base()
    {
      MessageCode = 1;
      DialogFormat = DialogFormat.ValueOnly;
      Severity = Severity.Info;
      AddParameter(vpuName);
    }
  }
}
