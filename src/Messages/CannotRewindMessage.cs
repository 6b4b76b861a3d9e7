/*
 * Error message with code 16, extended dialog format and no parameters.
 */
namespace torneTec.Veos.Components.VpuManager.Messages
{
  using torneTec.Veos.Libraries.VeosCore.MessageHandling;

  internal sealed class CannotRewindMessage : VpuManagerMessage
  {
    public CannotRewindMessage()
    {
      MessageCode = 16;
      DialogFormat = DialogFormat.Extended;
      Severity = Severity.Error;
    }
  }
}
