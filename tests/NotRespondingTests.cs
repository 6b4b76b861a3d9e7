/*
 * Tests NotRespondingDetector in two ways. The first three tests go through a Harness, where
 * setting ScriptedClient.DurationOfCurrentEndCall makes a host look hung; the rest drive the
 * detector directly with the Detectable class at the end. The harness tests watch the messages
 * under 9 and 18, the counters of KernelDataForwarder.Instance and the calls ScriptedHostAccess
 * records. Counters are compared as a difference from a value read first, because the instance is
 * shared by all tests.
 */
using System;
using System.Linq;
using System.Threading;

using torneTec.Veos.Components.VpuHostAccess;
using torneTec.Veos.Components.VpuManager.Internal.Helpers;
using torneTec.Veos.Libraries.DataModel;
using torneTec.Veos.Libraries.SimulationCore;

using Xunit;

using static torneTec.Veos.Components.VpuManager.Tests.Harness;

namespace torneTec.Veos.Components.VpuManager.Tests;

public sealed class NotRespondingTests
{
  /// <summary>
  /// One second is far above the 50 ms barrier passed to Start in the direct tests, so an item
  /// reporting this duration is detected.
  /// </summary>
  private static readonly TimeSpan Hanging = TimeSpan.FromSeconds(1);

  [Fact]
  public void AHostThatStopsRespondingIsReportedAndSoIsItsRecovery()
  {
    using var harness = new Harness(Application(ProcessUnit("A", 0.01), MachineUnit("M", 0.01)));
    harness.PreLoad();
    int terminations = KernelDataForwarder.Instance.TerminationRequests;

    harness.Host.Client("A").DurationOfCurrentEndCall = Hanging;
    harness.Host.Client("M").DurationOfCurrentEndCall = Hanging;
    Assert.True(WaitUntil(() => harness.Messages(9).Count > 0));
    harness.Host.Client("A").DurationOfCurrentEndCall = TimeSpan.Zero;
    harness.Host.Client("M").DurationOfCurrentEndCall = TimeSpan.Zero;
    Assert.True(WaitUntil(() => harness.Messages(18).Count > 0));

    // A target machine is never reported; without a port session there is no deadlock.
    Assert.EndsWith(") 00:00:00.1000000, A", Assert.Single(harness.Messages(9)));
    Assert.EndsWith(", A", Assert.Single(harness.Messages(18)));
    Assert.False(harness.Host.Client("A").IsCanceled);
    Assert.Equal(terminations, KernelDataForwarder.Instance.TerminationRequests);
  }

  [Fact]
  public void ADeadlockedPortSessionTerminatesTheSimulationOncePerRun()
  {
    var extension = ExtensionUnit("E", 0.01);
    extension.Ports = [new SignalContainerModel { Name = "P" }];
    using var harness = new Harness(Application(ProcessUnit("A", 0.01), extension));
    harness.PreLoad();
    int terminations = KernelDataForwarder.Instance.TerminationRequests;

    harness.Host.Client("A").DurationOfCurrentEndCall = Hanging;
    harness.Host.Client("E").DurationOfCurrentEndCall = Hanging;

    // Both hanging hosts are reported, but the termination counter grows by exactly one.
    Assert.True(WaitUntil(() => harness.Messages(9).Count == 2));
    Assert.Equal(terminations + 1, KernelDataForwarder.Instance.TerminationRequests);
    // Clearing the hang lets both clients respond again before the harness is disposed.
    harness.Host.Client("A").DurationOfCurrentEndCall = TimeSpan.Zero;
    harness.Host.Client("E").DurationOfCurrentEndCall = TimeSpan.Zero;
  }

  [Fact]
  public void AfterCancelAHangingHostIsCanceledAndUnloadLeavesItAlone()
  {
    using var harness = new Harness(Application(ProcessUnit("A", 0.01), ProcessUnit("B", 0.01)));
    harness.PreLoad();
    harness.Simulation.Load();

    // Cancel comes before the hang is set; A is then expected to be canceled, while B never hangs
    // and stays uncanceled.
    harness.Simulation.Cancel();
    harness.Host.Client("A").DurationOfCurrentEndCall = Hanging;

    Assert.True(WaitUntil(() => harness.Host.Client("A").IsCanceled));
    Assert.False(harness.Host.Client("B").IsCanceled);
    harness.Host.Client("A").DurationOfCurrentEndCall = TimeSpan.Zero;
    harness.Unload();
    // The canceled host A is not unloaded, only shut down, and this comes after B's unload.
    Assert.Equal(new[] { "B unload", "A shutdown" }, harness.Host.Calls.Where(call => call.EndsWith("unload") || call.EndsWith("shutdown")));
  }

  [Fact]
  public void ACallRunningJustAsLongAsTheBarrierStillCountsAsResponding()
  {
    // A call lasting exactly the 50 ms barrier given to Start must not count, but 51 ms must.
    var item = new Detectable { DurationOfCurrentEndCall = TimeSpan.FromMilliseconds(50) };
    int detections = 0;
    using var detector = new NotRespondingDetector(TimeSpan.FromMilliseconds(5));
    // Interlocked keeps the increment atomic whichever thread raises the event.
    detector.NotRespondingDetected += (sender, e) => Interlocked.Increment(ref detections);
    detector.Add(item);
    detector.Start(TimeSpan.FromMilliseconds(50));

    // Waiting 100 ms, twice the barrier, gives the detector time to misreport the 50 ms call.
    Thread.Sleep(100);
    Assert.Equal(0, detections);
    item.DurationOfCurrentEndCall = TimeSpan.FromMilliseconds(51);
    Assert.True(WaitUntil(() => detections == 1));
  }

  [Fact]
  public void AFailingHandlerEndsDetectionWithASimulatorShutdownRequest()
  {
    int shutdowns = KernelDataForwarder.Instance.ShutdownRequests;
    using var detector = new NotRespondingDetector(TimeSpan.FromMilliseconds(5));
    // An exception from a handler is expected to end detection with exactly one more shutdown
    // request on KernelDataForwarder.Instance.
    detector.NotRespondingDetected += (sender, e) => throw new InvalidOperationException("handler failed");
    detector.Add(new Detectable { DurationOfCurrentEndCall = Hanging });

    detector.Start(TimeSpan.FromMilliseconds(50));

    Assert.True(WaitUntil(() => KernelDataForwarder.Instance.ShutdownRequests == shutdowns + 1));
  }

  [Fact]
  public void StopEndsDetectionWhileHangingHostsAreBeingCanceled()
  {
    var detector = new NotRespondingDetector(TimeSpan.FromMilliseconds(5));
    // Each Cancel sleeps 100 ms, so with three hanging items the detector stays busy canceling
    // while Stop is called.
    var items = Enumerable.Range(0, 3).Select(_ => new Detectable { DurationOfCurrentEndCall = Hanging, CancelTime = TimeSpan.FromMilliseconds(100) }).ToList();
    items.ForEach(detector.Add);
    detector.Start(TimeSpan.FromMilliseconds(50));
    detector.CancelOnDetection = true;
    Assert.True(WaitUntil(() => items.Any(item => item.Cancels > 0)));

    // Stop runs on a background thread, so a Stop that never returns fails the Join after 5 s
    // without keeping the test process alive.
    var stop = new Thread(detector.Stop) { IsBackground = true };
    stop.Start();

    Assert.True(stop.Join(TimeSpan.FromSeconds(5)));
    // The detector is not in a using block; it is disposed only after Stop has returned.
    detector.Dispose();
  }

  /// <summary>
  /// The test sets how long the current end call has been running; Cancel counts its calls and
  /// blocks for CancelTime, and IsCanceled always stays false.
  /// </summary>
  private sealed class Detectable : IRespondingDetectable
  {
    public TimeSpan DurationOfCurrentEndCall { get; set; }

    public TimeSpan CancelTime { get; set; }

    public int Cancels { get; private set; }

    public bool IsCanceled => false;

    public void Cancel()
    {
      Cancels++;
      Thread.Sleep(CancelTime);
    }
  }
}
