/*
 * Error message with code 21 and two parameters: the rejected value, then the unit name.
 */
namespace torneTec.Veos.Components.VpuManager.Messages
{
  using torneTec.Veos.Libraries.VeosCore.MessageHandling;

  internal sealed class NextLocalStepTimeOutOfRangeMessage : VpuManagerMessage
  {
    /// <summary>
    /// stepSize is an object because GenericVpu passes ArgumentOutOfRangeException.ActualValue,
    /// which can be null.
    /// </summary>
    public NextLocalStepTimeOutOfRangeMessage(object stepSize, string vpuName)
    {
      MessageCode = 21;
      DialogFormat = DialogFormat.Extended;
      Severity = Severity.Error;
      AddParameter(stepSize);
      AddParameter(vpuName);
    }
  }
}
