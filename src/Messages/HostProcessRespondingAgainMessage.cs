/*
 * Success message with code 18 and two parameters: the duration in seconds rounded to one decimal,
 * then the unit name.
 */
namespace torneTec.Veos.Components.VpuManager.Messages
{
  using System;
  using torneTec.Veos.Libraries.VeosCore.MessageHandling;

  internal sealed class HostProcessRespondingAgainMessage : VpuManagerMessage
  {
    public HostProcessRespondingAgainMessage(TimeSpan duration, string vpuName)
    {
      MessageCode = 18;
      DialogFormat = DialogFormat.Extended;
      Severity = Severity.Success;
      // For example, a duration of 1.54 seconds becomes 1.5.
      AddParameter(Math.Round(duration.TotalSeconds, 1));
      AddParameter(vpuName);
    }
  }
}
