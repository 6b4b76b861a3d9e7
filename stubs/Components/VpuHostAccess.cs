// Stand-in for the simulator host's access to the units' host programs. The host programs are
// not here: each client plays one, stepping through its local time by the base step of its load
// data and printing what it is given.
using System;

using torneTec.Veos.Contracts.DataContracts;
using torneTec.Veos.Contracts.HostAccess;
using torneTec.Veos.Contracts.VeosKernel;
using torneTec.Veos.Libraries.SimulationCore.Timers;

namespace torneTec.Veos.Components.VpuHostAccess;

/// <summary>
/// Something whose calls can hang: the not-responding detector watches it.
/// </summary>
public interface IRespondingDetectable
{
  TimeSpan DurationOfCurrentEndCall { get; }

  bool IsCanceled { get; }

  void Cancel();
}

/// <summary>
/// The unit that a client belongs to.
/// </summary>
public interface IHostAccessorCallbacks
{
}

/// <summary>
/// The calls into one unit's host program; each returning a time returns the unit's next local
/// step time, or NoTime.
/// </summary>
public interface IHostAccessorClient : IDisposable
{
  IRespondingDetectable Detectable { get; }

  uint ApplicationId { get; set; }

  void LoadPhaseOne(LoadData loadData);

  void LoadPhaseTwo();

  void SetOverflowTimeout(OverflowTimeoutData overflowTimeoutData);

  SimulationTime Start(StartData startData);

  void BeginStep(StepFlags stepFlags);

  SimulationTime EndCommandWithSimTimeResult();

  void Pause();

  SimulationTime Continue();

  void StopPhaseOne();

  void StopPhaseTwo();

  void Unload();

  void Shutdown(LoadData loadData);
}

public sealed class VpuHostAccessComponent : IVpuHostAccess
{
  public IHostAccessorClient CreateHostAccessorClient(string identifier, IHostAccessorCallbacks callbacks)
  {
    return new HostAccessorClient(identifier);
  }
}

/// <summary>
/// Plays a unit's host program: it starts at local time zero and each step with the Step flag
/// advances it to the next multiple of its base step; a unit without a base step has no steps.
/// </summary>
public sealed class HostAccessorClient : IHostAccessorClient
{
  private readonly string identifier;
  private long baseStepNanoseconds;
  private SimulationTime nextLocalStepTime = SimulationTime.NoTime;

  public HostAccessorClient(string identifier)
  {
    this.identifier = identifier;
  }

  public IRespondingDetectable Detectable { get; } = new RespondingDetectable();

  public uint ApplicationId { get; set; }

  public void LoadPhaseOne(LoadData loadData)
  {
    // A simulator extension's base step lies in its own data.
    baseStepNanoseconds = loadData.SimulatorExtension?.BaseStepDurationNanos ?? loadData.BaseStepDurationNanos;
    Print($"loads {loadData}");
  }

  public void LoadPhaseTwo()
  {
  }

  public void SetOverflowTimeout(OverflowTimeoutData overflowTimeoutData)
  {
    Print($"sets the overflow timeout {overflowTimeoutData}");
  }

  public SimulationTime Start(StartData startData)
  {
    nextLocalStepTime = baseStepNanoseconds > 0 ? SimulationTime.Zero : SimulationTime.NoTime;
    Print($"starts with {startData}, next local step at {nextLocalStepTime}");
    return nextLocalStepTime;
  }

  public void BeginStep(StepFlags stepFlags)
  {
    if (stepFlags.HasFlag(StepFlags.Step))
    {
      SimulationTime localTime = nextLocalStepTime;
      nextLocalStepTime = SimulationTime.FromNanoseconds((localTime.TotalNanoseconds / baseStepNanoseconds + 1) * baseStepNanoseconds);
      Print($"steps at local {localTime}, next local step at {nextLocalStepTime}");
    }

    if (stepFlags.HasFlag(StepFlags.Bus))
    {
      Print($"handles a bus event, next local step at {nextLocalStepTime}");
    }
  }

  public SimulationTime EndCommandWithSimTimeResult() => nextLocalStepTime;

  public void Pause()
  {
    Print("pauses");
  }

  public SimulationTime Continue()
  {
    Print($"continues, next local step at {nextLocalStepTime}");
    return nextLocalStepTime;
  }

  public void StopPhaseOne()
  {
    Print("stops");
  }

  public void StopPhaseTwo()
  {
  }

  public void Unload()
  {
    Print("unloads");
  }

  public void Shutdown(LoadData loadData)
  {
    Print("shuts down");
  }

  public void Dispose()
  {
  }

  private void Print(string text)
  {
    Console.WriteLine($"[{identifier}] {text}");
  }

  /// <summary>
  /// The calls of the client return at once, so none is ever running long.
  /// </summary>
  private sealed class RespondingDetectable : IRespondingDetectable
  {
    public TimeSpan DurationOfCurrentEndCall => TimeSpan.Zero;

    public bool IsCanceled { get; private set; }

    public void Cancel()
    {
      IsCanceled = true;
    }
  }
}
