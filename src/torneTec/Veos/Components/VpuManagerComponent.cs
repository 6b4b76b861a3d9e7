/*
 * Component that provides the VpuManager port and declares four static ports it requires. Its
 * constants identify the module in messages and logs.
 */
namespace torneTec.Veos.Components
{
  using torneTec.Veos.Components.Foundation;
  using torneTec.Veos.Components.Foundation.Contracts;
  using torneTec.Veos.Components.Foundation.DependencyDeclaration.Attributes;
  using torneTec.Veos.Components.VpuManager.Internal;

  public sealed class VpuManagerComponent : ComponentBase
  {
    /// <summary>
    /// These constants are read by VpuManagerMessage and by GenericVpu's logging.
    /// </summary>
    internal const int MainModuleNumber = 99;
    internal const string ModuleName = "Simulation System";
    internal const int SubModuleNumber = 120;

    /// <summary>
    /// Nothing in this class assigns the static required ports; GenericVpu reads HostAccess from
    /// here.
    /// </summary>
    [RequiringPort]
    public static IBusCommunication BusCommunication { get; set; }

    [RequiringPort]
    public static IApplicationCoreServices CoreServices { get; set; }

    [RequiringPort]
    public static IVpuHostAccess HostAccess { get; set; }

    [RequiringPort]
    public static IPortCommunication PortCommunication { get; set; }

    [ProvidingPort]
    public IVpuManager VpuManager { get; } = new VpuManagerPart();

    public override ComponentPartLifeCycleModel OfferedLifeCycleModel => ComponentPartLifeCycleModel.WorkingThread;

    /// <summary>
    /// Start and Shutdown do no work of their own here.
    /// </summary>
    public override void Start()
    {
    }

    public override void Shutdown()
    {
    }

    public VpuManagerComponent() { }
  }
}
