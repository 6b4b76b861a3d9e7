/*
 * Error message with code 19, extended format, carrying a step size as a double and then the unit
 * name.
 */
namespace torneTec.Veos.Components.VpuManager.Messages
{
  using torneTec.Veos.Libraries.VeosCore.MessageHandling;

  internal sealed class StepSizeOutOfRangeMessage : VpuManagerMessage
  {
    public StepSizeOutOfRangeMessage(double stepSize, string vpuName)
    {
      MessageCode = 19;
      DialogFormat = DialogFormat.Extended;
      Severity = Severity.Error;
      AddParameter(stepSize);
      AddParameter(vpuName);
    }
  }
}
