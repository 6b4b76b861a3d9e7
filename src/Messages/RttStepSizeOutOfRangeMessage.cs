/*
 * Error message with code 20, extended format, carrying a step size as a double and then the unit
 * name.
 */
namespace torneTec.Veos.Components.VpuManager.Messages
{
  using torneTec.Veos.Libraries.VeosCore.MessageHandling;

  internal sealed class RttStepSizeOutOfRangeMessage : VpuManagerMessage
  {
    public RttStepSizeOutOfRangeMessage(double stepSize, string vpuName)
    {
      MessageCode = 20;
      DialogFormat = DialogFormat.Extended;
      Severity = Severity.Error;
      AddParameter(stepSize);
      AddParameter(vpuName);
    }
  }
}
