namespace torneTec.Veos.Components.VpuManager.Messages
{
  using torneTec.Veos.Libraries.VeosCore.MessageHandling;

  internal sealed class SimulationStepToSmallMessage : VpuManagerMessage
  {
    /// <summary>
    /// Error with code 15 and no parameters, so the text alone must explain the problem.
    /// </summary>
    public SimulationStepToSmallMessage()
    {
      MessageCode = 15;
      DialogFormat = DialogFormat.Extended;
      Severity = Severity.Error;
    }
  }
}
