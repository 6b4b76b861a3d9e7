/*
 * Warning message with code 12, extended format, taking one string parameter that holds unit
 * names.
 */
namespace torneTec.Veos.Components.VpuManager.Messages
{
  using torneTec.Veos.Libraries.VeosCore.MessageHandling;

  internal sealed class SmartServicesNotAvailableLinuxX86 : VpuManagerMessage
  {
    public SmartServicesNotAvailableLinuxX86(string vpuNames)
    {
      MessageCode = 12;
      DialogFormat = DialogFormat.Extended;
      Severity = Severity.Warning;
      AddParameter(vpuNames);
    }
  }
}
