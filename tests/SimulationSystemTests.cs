/*
 * Runs a simulation through the Harness, with units built by ProcessUnit, MachineUnit and
 * ExtensionUnit, and checks what the VPU manager does in each phase. PreLoad describes the
 * application and starts one host per unit, and Start and Trigger schedule steps and bus events.
 * Pause, Continue and Stop follow, then Unload with failing or exiting hosts. Most checks read the
 * call texts ScriptedHostAccess records, the harness Steps and Messages lists, and the termination
 * counter of KernelDataForwarder.Instance.
 */
using System;
using System.Globalization;
using System.Linq;

using torneTec.Veos.Contracts.VeosKernel;
using torneTec.Veos.Libraries.DataModel;
using torneTec.Veos.Libraries.SimulationCore;
using torneTec.Veos.Libraries.SimulationCore.Config;

using Xunit;

using static torneTec.Veos.Components.VpuManager.Tests.Harness;

using ApplicationProcessKind = torneTec.Veos.Contracts.VeosKernel.ApplicationProcessKind;

namespace torneTec.Veos.Components.VpuManager.Tests;

public sealed class SimulationSystemTests
{
  [Fact]
  public void TheComponentProvidesItsVpuManagerOnceItsPortsAreSet()
  {
    using var harness = new Harness(Application(ProcessUnit("A", 0.01)));

    ExecutableApplication described = harness.PreLoad();

    Assert.Equal("A", Assert.Single(described.ApplicationProcesses).Name);
  }

  [Fact]
  public void PreLoadStartsAHostPerUnitAndDescribesTheApplication()
  {
    var xcpServer = ProcessUnit("B", 0.02);
    xcpServer.ApplicationProcessKind = Libraries.DataModel.ApplicationProcessKind.XcpServer;
    xcpServer.ExperimentConfiguration.XcpService = new(new ServiceModel());
    var xcpHost = ProcessUnit("C", 0.02);
    xcpHost.ExperimentConfiguration.XcpService = new(new ServiceModel());
    // The offset of 0.5 arrives below as 500_000_000 ns.
    var application = Application(ProcessUnit("A", 0.01, offset: 0.5, drift: 0.001), xcpServer, xcpHost, MachineUnit("M", 0.05), ExtensionUnit("E", null));
    application.MetaData = new MetaDataModel { Author = "Ann", Description = "Door", CreationDateTimeUtc = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc) };
    using var harness = new Harness(application);

    ExecutableApplication described = harness.PreLoad();

    Assert.Equal((application.Id.ToString(), "Test", "Ann", "Door"), (described.Id, described.Name, described.Author, described.Description));
    Assert.Equal(application.MetaData.CreationDateTimeUtc, described.CreationDateTimeUtc.ToDateTime());
    var processes = described.ApplicationProcesses;
    Assert.Equal(new[] { "A", "B", "C", "M", "E" }, processes.Select(process => process.Name));
    // C is reported as XcpHost because it configures an XcpService without having the XcpServer
    // kind; A, with neither a kind set nor an XCP service, is Unspecified.
    Assert.Equal(new[] { ApplicationProcessKind.Unspecified, ApplicationProcessKind.XcpServer, ApplicationProcessKind.XcpHost, ApplicationProcessKind.AdaptiveVpu, ApplicationProcessKind.SimulatorExtension },
                 processes.Select(process => process.Kind));
    // A step size of 0.01 s becomes 10_000_000 ns; E has none and is reported as -1, which is also
    // its single feature value.
    Assert.Equal(new[] { 10_000_000L, 20_000_000, 20_000_000, 50_000_000, -1 }, processes.Select(process => process.StepSizeInNanoseconds));
    Assert.Equal((500_000_000L, 0.001), (processes[0].OffsetInNanoseconds, processes[0].Drift));
    Assert.Equal(application.ApplicationProcesses[0].Id.ToString(), processes[0].Id);
    Assert.Equal("-1", Assert.Single(processes[4].Features).Value);
    // Five distinct ids that all belong to running processes show that each unit got its own host
    // process.
    Assert.Equal(5, processes.Select(process => process.ApplicationId).Distinct().Count());
    Assert.All(processes, process => Assert.True(IsRunning(process.ApplicationId)));
  }

  [Fact]
  public void FeaturesTellWhetherAServiceIsConfiguredAndOn()
  {
    var process = ProcessUnit("A", 0.001);
    process.TargetSimulationModule.CompilerName = "gcc";
    process.FileReferences.DebugSymbolFile = new(new FileReferenceModel { FullName = "/u/a.dbg" });
    process.ExperimentConfiguration.BypassService = new(new ServiceModel { Enabled = true, BypassServicePort = 7, BypassAddressExtension = 3 });
    process.ExperimentConfiguration.DsDaqService = new(new ServiceModel { Enabled = true });
    process.ExperimentConfiguration.XcpService = new(new ServiceModel { Enabled = true, ServiceIsExternal = false, TcpPort = 9 });
    // The DAQ manager is switched off in LocalSettings, so DsDaq is configured and enabled but its
    // feature still reads disabled.
    using var harness = new Harness(Application(process), () => LocalSettings.IsDaqManagerEnabled = false);

    var features = harness.PreLoad().ApplicationProcesses[0].Features.Select(feature => $"{feature.Key}={feature.Value}");

    // Features appear in this order; an enabled XCP service that is not external reads disabled,
    // an unconfigured RTT service reads false, and the unset target board gives an empty value.
    Assert.Equal(new[]
    {
      "Step Size=0.001", "Compiler=gcc", "TargetBoard=", "Debug=True",
      "Bypassing=true", "Bypassing Port=7", "Bypassing Address Extension=3",
      "DSDAQ=disabled", "RTT=false", "XCP=disabled", "XCP Port=9"
    }, features);
  }

  [Fact]
  public void StepSizeFeaturesAreWrittenWithAPointInAnyCulture()
  {
    using var harness = new Harness(Application(ProcessUnit("A", 0.001), MachineUnit("M", 0.05), ExtensionUnit("E", 0.025)));
    CultureInfo culture = CultureInfo.CurrentCulture;
    // German formatting would write 0,001, so setting it proves the step sizes use a point
    // regardless. The finally block restores the thread's culture for the following tests.
    CultureInfo.CurrentCulture = new CultureInfo("de-DE");
    try
    {
      var stepSizes = harness.PreLoad().ApplicationProcesses.Select(process => process.Features.First(feature => feature.Key == "Step Size").Value);

      Assert.Equal(new[] { "0.001", "0.05", "0.025" }, stepSizes);
    }
    finally
    {
      CultureInfo.CurrentCulture = culture;
    }
  }

  [Fact]
  public void StartSchedulesTheFirstStepsFromOffsetAndDriftAndEachStepTheNext()
  {
    using var harness = new Harness(Application(ProcessUnit("A", 0.01, offset: 0.005, drift: 0.001), ProcessUnit("B", 0.01), ProcessUnit("C", 0.02), ExtensionUnit("E", null)));
    harness.Start();

    var times = harness.Trigger(Ms(25));

    // A's local zero lies at 5 ms / 1.001 globally; B and C are due at zero in one command.
    Assert.Equal(new[] { 0L, 4_995_005, 10_000_000, 14_985_015, 20_000_000, 24_975_025 }, times.Select(time => time.TotalNanoseconds));
    // E has no step size and is never stepped, while B and C share the commands at 0 and 20 ms.
    // The next due step after 24.975 ms lies at 30 ms, past the triggered range.
    Assert.Equal(new[] { "B S", "C S", "A S", "B S", "A S", "C S", "B S", "A S" }, harness.Steps);
  }

  [Fact]
  public void ABusEventJoinsTheStepDueAtItsTimeAndOtherwiseKeepsTheNextStep()
  {
    var process = ProcessUnit("A", 0.01);
    using var harness = new Harness(Application(process));
    harness.Start();
    harness.Bus.Master.RequestBusEvent(process.Id.ToString(), Ms(10));
    harness.Bus.Master.RequestBusEvent(process.Id.ToString(), Ms(15));

    var times = harness.Trigger(Ms(20));

    Assert.Equal(new[] { Ms(0), Ms(10), Ms(15), Ms(20) }, times);
    // At 10 ms the bus event joins A's regular step (SB); at 15 ms it runs alone (B), and A's next
    // step stays at 20 ms.
    Assert.Equal(new[] { "A S", "A SB", "A B", "A S" }, harness.Steps);
  }

  [Fact]
  public void AUnitWithoutANextStepIsAskedToStopAndNotSteppedAgain()
  {
    var extension = ExtensionUnit("E", null);
    using var harness = new Harness(Application(ProcessUnit("A", 0.01), extension));
    harness.Start();
    harness.Bus.Master.RequestBusEvent(extension.Id.ToString(), Ms(5));
    harness.Bus.Master.RequestBusEvent(extension.Id.ToString(), Ms(7));

    var times = harness.Trigger(Ms(10));

    // E's bus event at 5 ms is stepped; E then has no next step time, so 7 ms still appears as a
    // command time but E is not stepped again.
    Assert.Equal(new[] { Ms(0), Ms(5), Ms(7), Ms(10) }, times);
    Assert.Equal(new[] { "A S", "E B", "A S" }, harness.Steps);
  }

  [Fact]
  public void PauseAndContinueKeepTheStepsAndStopAUnitWithoutANextTime()
  {
    var extension = ExtensionUnit("E", null);
    using var harness = new Harness(Application(ProcessUnit("A", 0.01), extension));
    harness.Start();
    harness.Trigger(Ms(10));

    harness.Simulation.Pause();
    harness.Simulation.Continue();
    harness.Bus.Master.RequestBusEvent(extension.Id.ToString(), Ms(25));
    // After Continue, A keeps its 10 ms grid at 20 and 30 ms; E's bus event at 25 ms gives a
    // command time but no step for E.
    var times = harness.Trigger(Ms(30));

    Assert.Equal(2, harness.Messages(5).Count);
    Assert.Equal(2, harness.Messages(6).Count);
    Assert.Equal(new[] { Ms(20), Ms(25), Ms(30) }, times);
    Assert.Equal(new[] { "A S", "A S", "A S", "A S" }, harness.Steps);
  }

  [Fact]
  public void StopReportsTheLocalStopTimeOfADriftingUnitOnly()
  {
    using var harness = new Harness(Application(ProcessUnit("A", 0.01, drift: 0.001), ProcessUnit("B", 0.01)));
    harness.Start();
    harness.Trigger(Ms(30));

    harness.Simulation.Stop();

    // B has neither drift nor offset, so only A gets an entry under 10, carrying its local stop
    // time.
    Assert.EndsWith(") 0.03 s, A", Assert.Single(harness.Messages(10)));
    Assert.Equal(2, harness.Messages(4).Count);
  }

  [Fact]
  public void UnloadUnloadsEachHostAndStopsItsProcess()
  {
    using var harness = new Harness(Application(ProcessUnit("A", 0.01), MachineUnit("M", 0.01)));
    var processIds = harness.PreLoad().ApplicationProcesses.Select(process => process.ApplicationId).ToList();
    harness.Simulation.Load();

    harness.Unload();

    // Each host is unloaded, in the order the units were given.
    Assert.Equal(new[] { "A unload", "M unload" }, harness.Host.Calls.Where(call => call.EndsWith("unload") || call.EndsWith("shutdown")));
    Assert.Equal(2, harness.Messages(2).Count);
    // Unloading also ends the host processes that PreLoad started.
    Assert.All(processIds, processId => Assert.False(IsRunning(processId)));
  }

  [Fact]
  public void AFailedUnloadRestartsTheHostToShutItDown()
  {
    using var harness = new Harness(Application(ProcessUnit("A", 0.01), ProcessUnit("B", 0.01)));
    harness.Host.FailingUnloads.Add("A");
    harness.PreLoad();
    harness.Simulation.Load();

    harness.Unload();

    // A's failed unload does not stop B from being unloaded. A is then shut down through a second
    // client, which is why it has two.
    Assert.Equal(new[] { "A unload", "B unload", "A shutdown" }, harness.Host.Calls.Where(call => call.EndsWith("unload") || call.EndsWith("shutdown")));
    Assert.EndsWith(") A", Assert.Single(harness.Messages(8)));
    Assert.EndsWith(") A", Assert.Single(harness.Messages(7)));
    Assert.Equal((2, 1), (harness.Host.ClientCount("A"), harness.Host.ClientCount("B")));
  }

  [Fact]
  public void AHostProcessThatExitsTerminatesTheSimulationAndIsOnlyShutDown()
  {
    using var harness = new Harness(Application(ProcessUnit("A", 0.01), ProcessUnit("B", 0.01)));
    uint processId = harness.PreLoad().ApplicationProcesses[0].ApplicationId;
    harness.Simulation.Load();
    int terminations = KernelDataForwarder.Instance.TerminationRequests;

    // Killing A's host process from outside is expected to raise a termination request; afterwards
    // Unload skips A's unload and only shuts it down.
    System.Diagnostics.Process.GetProcessById((int)processId).Kill();

    Assert.True(WaitUntil(() => KernelDataForwarder.Instance.TerminationRequests > terminations));
    harness.Unload();
    Assert.Equal(new[] { "B unload", "A shutdown" }, harness.Host.Calls.Where(call => call.EndsWith("unload") || call.EndsWith("shutdown")));
  }
}
