/*
 * Error message with code 11, extended dialog format and no parameters.
 */
namespace torneTec.Veos.Components.VpuManager.Messages
{
  using torneTec.Veos.Libraries.VeosCore.MessageHandling;

  internal sealed class CannotFindVpuHostX86Message : VpuManagerMessage
  {
    public CannotFindVpuHostX86Message()
    {
      MessageCode = 11;
      DialogFormat = DialogFormat.Extended;
      Severity = Severity.Error;
    }
  }
}
