namespace torneTec.Veos.Components.VpuManager.Messages
{
  using torneTec.Veos.Libraries.VeosCore.MessageHandling;

  internal sealed class SimulationStepToSmallMessage : VpuManagerMessage
  {
    /// <summary>
    /// Code 15, not 13 or 14, which are not used by any class shown here.
    /// </summary>
    public SimulationStepToSmallMessage()
    {
      MessageCode = 15;
      DialogFormat = DialogFormat.Extended;
      Severity = Severity.Error;
    }
  }
}
