/*
 * Base for every message in this module. It stamps each message with the component's module name
 * and its main and sub module numbers, 99 and 120.
 */
namespace torneTec.Veos.Components.VpuManager.Messages
{
  using torneTec.Veos.Libraries.VeosCore.MessageHandling;

  internal abstract class VpuManagerMessage : VeosBaseMessage
  {
    protected VpuManagerMessage()
    {
      ModuleName = VpuManagerComponent.ModuleName;
      MainModuleNumber = VpuManagerComponent.MainModuleNumber;
      SubModuleNumber = VpuManagerComponent.SubModuleNumber;
    }
  }
}
