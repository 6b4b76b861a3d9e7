/*
 * Wraps a VpuHostAccessComponent so that each created client forwards to it. Each client also
 * records its step, end, unload and shutdown calls as texts such as "A S" or "B unload" in one
 * shared list. Tests script failures through FailingSteps and FailingUnloads and hangs through
 * DurationOfCurrentEndCall. They then read the list and the clients back by unit identifier.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using torneTec.Veos.Components;
using torneTec.Veos.Components.VpuHostAccess;
using torneTec.Veos.Contracts.DataContracts;
using torneTec.Veos.Contracts.HostAccess;
using torneTec.Veos.Contracts.VeosKernel;
using torneTec.Veos.Libraries.SimulationCore.Timers;

namespace torneTec.Veos.Components.VpuManager.Tests;

/// <summary>
/// The host access of the tests: each client passes its calls on to the host access stand-in and
/// records them; a test can make a unit's unload or step fail, or its calls hang.
/// </summary>
internal sealed class ScriptedHostAccess : IVpuHostAccess
{
  /// <summary>
  /// Each ScriptedClient forwards to a client that this component creates with the same identifier
  /// and callbacks.
  /// </summary>
  private readonly VpuHostAccessComponent standIn = new();
  /// <summary>
  /// Every client ever created is kept, so a unit whose host was restarted appears more than once.
  /// </summary>
  private readonly List<ScriptedClient> clients = new();
  private readonly List<string> calls = new();

  public HashSet<string> FailingUnloads { get; } = new();

  public HashSet<string> FailingSteps { get; } = new();

  /// <summary>
  /// Returns a copy made under the lock, so callers can enumerate it while clients keep recording.
  /// </summary>
  public IReadOnlyList<string> Calls
  {
    get
    {
      lock (calls)
      {
        return calls.ToList();
      }
    }
  }

  /// <summary>
  /// The latest client of the unit.
  /// </summary>
  public ScriptedClient Client(string identifier)
  {
    lock (clients)
    {
      // Last picks the newest client of a restarted unit, and it throws InvalidOperationException
      // if the unit has no client yet.
      return clients.Last(client => client.Identifier == identifier);
    }
  }

  public int ClientCount(string identifier)
  {
    lock (clients)
    {
      return clients.Count(client => client.Identifier == identifier);
    }
  }

  public IHostAccessorClient CreateHostAccessorClient(string identifier, IHostAccessorCallbacks callbacks)
  {
    var client = new ScriptedClient(this, identifier, standIn.CreateHostAccessorClient(identifier, callbacks));
    lock (clients)
    {
      clients.Add(client);
    }

    return client;
  }

  internal void Record(string call)
  {
    lock (calls)
    {
      calls.Add(call);
    }
  }

  internal sealed class ScriptedClient : IHostAccessorClient, IRespondingDetectable
  {
    private readonly ScriptedHostAccess owner;
    private readonly IHostAccessorClient standIn;

    public ScriptedClient(ScriptedHostAccess owner, string identifier, IHostAccessorClient standIn)
    {
      this.owner = owner;
      this.standIn = standIn;
      Identifier = identifier;
    }

    public string Identifier { get; }

    public LoadData LoadData { get; private set; }

    public TimeSpan DurationOfCurrentEndCall { get; set; }

    public bool IsCanceled { get; private set; }

    /// <summary>
    /// The detector watches the client itself, so it sees the DurationOfCurrentEndCall that a test
    /// sets.
    /// </summary>
    public IRespondingDetectable Detectable => this;

    public uint ApplicationId
    {
      get => standIn.ApplicationId;
      set => standIn.ApplicationId = value;
    }

    /// <summary>
    /// Cancel only sets the flag and is not forwarded.
    /// </summary>
    public void Cancel() => IsCanceled = true;

    public void LoadPhaseOne(LoadData loadData)
    {
      // LoadData is kept before forwarding, so the tests can read what the manager sent even if
      // forwarding fails.
      LoadData = loadData;
      standIn.LoadPhaseOne(loadData);
    }

    public void LoadPhaseTwo() => standIn.LoadPhaseTwo();

    public void SetOverflowTimeout(OverflowTimeoutData overflowTimeoutData) => standIn.SetOverflowTimeout(overflowTimeoutData);

    public SimulationTime Start(StartData startData) => standIn.Start(startData);

    public void BeginStep(StepFlags stepFlags)
    {
      // The flags become "S", "B", "SB" or an empty string, which are the texts the tests compare.
      string flags = (stepFlags.HasFlag(StepFlags.Step) ? "S" : "") + (stepFlags.HasFlag(StepFlags.Bus) ? "B" : "");
      owner.Record($"{Identifier} {flags}");
      // The call is recorded before the failure is thrown, as in Unload, so a failing unit's
      // attempt still shows up in Calls.
      if (owner.FailingSteps.Contains(Identifier))
      {
        throw new InvalidOperationException($"{Identifier} cannot step");
      }

      standIn.BeginStep(stepFlags);
    }

    public SimulationTime EndCommandWithSimTimeResult()
    {
      owner.Record($"{Identifier} end");
      return standIn.EndCommandWithSimTimeResult();
    }

    public void Pause() => standIn.Pause();

    public SimulationTime Continue() => standIn.Continue();

    public void StopPhaseOne() => standIn.StopPhaseOne();

    public void StopPhaseTwo() => standIn.StopPhaseTwo();

    public void Unload()
    {
      owner.Record($"{Identifier} unload");
      if (owner.FailingUnloads.Contains(Identifier))
      {
        throw new InvalidOperationException($"{Identifier} cannot unload");
      }

      standIn.Unload();
    }

    public void Shutdown(LoadData loadData)
    {
      owner.Record($"{Identifier} shutdown");
      standIn.Shutdown(loadData);
    }

    public void Dispose() => standIn.Dispose();
  }
}
