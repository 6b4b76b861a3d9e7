/*
 * Error message with code 17, extended dialog format and no parameters.
 */
namespace torneTec.Veos.Components.VpuManager.Messages
{
  using torneTec.Veos.Libraries.VeosCore.MessageHandling;

  internal sealed class CannotTriggerAtInvalidTimeMessage : VpuManagerMessage
  {
    public CannotTriggerAtInvalidTimeMessage()
    {
      MessageCode = 17;
      DialogFormat = DialogFormat.Extended;
      Severity = Severity.Error;
    }
  }
}
