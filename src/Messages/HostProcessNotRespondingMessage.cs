/*
 * Warning message with code 9, extended format.
 */
namespace torneTec.Veos.Components.VpuManager.Messages
{
  using System;
  using torneTec.Veos.Libraries.VeosCore.MessageHandling;

  internal sealed class HostProcessNotRespondingMessage : VpuManagerMessage
  {
    public HostProcessNotRespondingMessage(TimeSpan timeout, string vpuName)
    {
      MessageCode = 9;
      DialogFormat = DialogFormat.Extended;
      Severity = Severity.Warning;
      // Parameters are added in order: the timeout first, then the unit name.
      AddParameter(timeout);
      AddParameter(vpuName);
    }
  }
}
