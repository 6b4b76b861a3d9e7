/*
 * Warning message with code 8, extended format and the unit name. GenericVpu sends it when unload,
 * relaunch or shutdown fails.
 */
namespace torneTec.Veos.Components.VpuManager.Messages
{
  using torneTec.Veos.Libraries.VeosCore.MessageHandling;

  internal sealed class CouldNotUnloadMessage : VpuManagerMessage
  {
    public CouldNotUnloadMessage(string vpuName)
    {
      MessageCode = 8;
      DialogFormat = DialogFormat.Extended;
      Severity = Severity.Warning;
      AddParameter(vpuName);
    }
  }
}
