/*
 * Base for accessors that bind to a simulation module passed to Connect, register callbacks with
 * it, and acknowledge a finished callback by writing a one-byte flag into target memory.
 * RegisterTargetCallback needs Connect to have run first. It resolves the flag symbol's address,
 * which FinishCallback later uses; while that address is 0, FinishCallback writes nothing.
 */
using torneTec.Veos.Common.Libraries.VeosTypes;
using torneTec.Veos.Components.SimulationModuleManager;
using torneTec.Veos.Components.VpuManager.Exceptions;

namespace torneTec.Veos.Components.VpuManager.Internal
{
  /// <summary>
  /// Base class for all target accessors.
  /// </summary>
  internal abstract class AccessorBase
  {
    private const string OsimCallbackFlagSymbolName = "Osim_CallbackFlag";
    /// <summary>
    /// Address of the flag symbol, or 0 until a callback has been registered.
    /// </summary>
    private uint osimCallbackFlagAddress;

    protected AccessorBase()
    {
      this.osimCallbackFlagAddress = 0;
    }

    protected ISimulationModule SimulationModule { get; private set; }

    public virtual void Connect(ISimulationModule simulationModule)
    {
      this.SimulationModule = simulationModule;
    }

		public virtual void Disconnect()
		{ }

    internal void RegisterTargetCallback(CallbackService service, CallbackDelegate callback)
    {
      if (this.SimulationModule == null)
      {
        throw new VpuManagerException("RegisterTargetCallback() method called uninitialized!!!");
      }

      // Resolved again on every registration, so the address belongs to the module that is
      // connected at that time.
      this.osimCallbackFlagAddress = this.SimulationModule.SymbolTable.Symbols[OsimCallbackFlagSymbolName].Address;

      this.SimulationModule.AddCallback(service, callback);
    }

    internal void FinishCallback()
    {
      if (this.osimCallbackFlagAddress != 0)
      {
        // Writes the value 1 as a single Int8 byte at the flag address.
        this.SimulationModule.WriteTargetValue(this.osimCallbackFlagAddress, new byte[] {1}, BaseType.Int8);
      }
    }
  }
}
