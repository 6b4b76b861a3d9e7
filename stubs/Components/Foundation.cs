// Stand-in for the simulator host's component foundation: the base class and port attributes of
// the components that the host creates and wires together.
using System;

namespace torneTec.Veos.Components.Foundation
{
  /// <summary>
  /// A component of the simulator host: the host sets its required ports, calls Start, reads its
  /// provided ports and calls Shutdown at the end.
  /// </summary>
  public abstract class ComponentBase
  {
    public abstract Contracts.ComponentPartLifeCycleModel OfferedLifeCycleModel { get; }

    public abstract void Start();

    public abstract void Shutdown();
  }
}

namespace torneTec.Veos.Components.Foundation.Contracts
{
  public enum ComponentPartLifeCycleModel
  {
    WorkingThread
  }
}

namespace torneTec.Veos.Components.Foundation.DependencyDeclaration.Attributes
{
  /// <summary>
  /// Marks a port that the host must set before it starts the component.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property)]
  public sealed class RequiringPortAttribute : Attribute
  {
  }

  /// <summary>
  /// Marks a port that the component provides to the host.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property)]
  public sealed class ProvidingPortAttribute : Attribute
  {
  }
}
