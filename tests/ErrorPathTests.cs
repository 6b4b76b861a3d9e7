/*
 * Drives the component through Harness into failures during PreLoad, Start and triggering, and
 * checks how each failure surfaces. Most tests expect a VeosCoreException whose message equals the
 * single printed line that Harness.Messages finds for the expected code. Others expect an
 * ArgumentOutOfRangeException naming a parameter, an InvalidOperationException, a warning line, or
 * an AggregateException from a failing step. Each harness is disposed by using, which unloads the
 * system only when its PreLoad succeeded.
 */
using System;
using System.IO;
using System.Linq;

using torneTec.Veos.Libraries.DataModel;
using torneTec.Veos.Libraries.SimulationCore.Timers;
using torneTec.Veos.Libraries.VeosCore.Exceptions;

using Xunit;

using static torneTec.Veos.Components.VpuManager.Tests.Harness;

namespace torneTec.Veos.Components.VpuManager.Tests;

public sealed class ErrorPathTests
{
  /// <summary>
  /// Unit A steps every 10 ms. A bus event is requested at 5 ms, at 10 ms or at long.MinValue (the
  /// value of SimulationTime.NoTime), and each case expects its own message code.
  /// </summary>
  [Theory]
  [InlineData(5_000_000L, 16)]
  [InlineData(10_000_000L, 15)]
  [InlineData(long.MinValue, 17)]
  public void ATriggerThatRewindsRepeatsOrHasNoTimeFails(long triggerNanoseconds, int messageCode)
  {
    var process = ProcessUnit("A", 0.01);
    using var harness = new Harness(Application(process));
    harness.Start();
    harness.Trigger(Ms(0));
    // The request names the unit by its Id as a string, and the failure is expected only once
    // Trigger(Ms(10)) runs the commands due up to 10 ms.
    harness.Bus.Master.RequestBusEvent(process.Id.ToString(), SimulationTime.FromNanoseconds(triggerNanoseconds));

    var error = Assert.Throws<VeosCoreException>(() => harness.Trigger(Ms(10)));

    Assert.Equal(error.Message, Assert.Single(harness.Messages(messageCode)));
  }

  /// <summary>
  /// 1e10 s is 1e19 ns, which is above long.MaxValue (about 9.22e18), so no SimulationTime can hold
  /// this step size.
  /// </summary>
  [Fact]
  public void AStepSizeThatNoSimulationTimeCanHoldFailsPreLoad()
  {
    using var harness = new Harness(Application(ProcessUnit("A", 1e10)));

    var error = Assert.Throws<VeosCoreException>(() => harness.PreLoad());

    // Parameters follow the code in parentheses, joined by ", ": first the step size, printed as
    // 10000000000, then the unit name.
    Assert.EndsWith(") 10000000000, A", error.Message);
    Assert.Equal(error.Message, Assert.Single(harness.Messages(19)));
  }

  [Fact]
  public void AnRttStepSizeThatNoSimulationTimeCanHoldFailsPreLoad()
  {
    var process = ProcessUnit("A", 0.01);
    // NaN fails both range comparisons in SimulationTime.FromSeconds, so it cannot become a
    // simulation time.
    process.ExperimentConfiguration.RttService = new(new ServiceModel { Enabled = true, RttBaseStepSize = double.NaN });
    using var harness = new Harness(Application(process));

    var error = Assert.Throws<VeosCoreException>(() => harness.PreLoad());

    Assert.Equal(error.Message, Assert.Single(harness.Messages(20)));
  }

  [Fact]
  public void ANextLocalStepTimeThatNoGlobalTimeCanHoldFailsStart()
  {
    // Local zero lies at 1e9 s / (1 - 0.9) globally, beyond the simulation time.
    using var harness = new Harness(Application(ProcessUnit("A", 0.01, offset: 1e9, drift: -0.9)));
    // PreLoad and Load are expected to succeed; only Start is expected to fail.
    harness.PreLoad();
    harness.Simulation.Load();

    var error = Assert.Throws<VeosCoreException>(() => harness.Simulation.Start());

    Assert.EndsWith(", A", error.Message);
    Assert.Equal(error.Message, Assert.Single(harness.Messages(21)));
  }

  [Fact]
  public void AnUnknownInstructionSetOrConnectionTypeFailsPreLoad()
  {
    // Zero is set on the instruction set of one unit and on the connection type of the other. Each
    // gets its own harness, so each PreLoad sees only one of the two values.
    var process = ProcessUnit("A", 0.01);
    process.TargetSimulationModule.InstructionSetArchitecture = 0;
    var machine = MachineUnit("M", 0.01);
    machine.HypervisorConnectionSettings.ConnectionType = 0;

    using (var harness = new Harness(Application(process)))
    {
      Assert.Equal("instructionSetArchitecture", Assert.Throws<ArgumentOutOfRangeException>(() => harness.PreLoad()).ParamName);
    }

    using (var harness = new Harness(Application(machine)))
    {
      Assert.Equal("connectionType", Assert.Throws<ArgumentOutOfRangeException>(() => harness.PreLoad()).ParamName);
    }
  }

  [Fact]
  public void ThirtyTwoBitLinuxUnitsWithDaqAreWarnedThatSmartServicesAreMissing()
  {
    // Builds a unit with the given architecture, OS and DAQ service, replacing the default x64
    // target module.
    ApplicationProcessModel Unit(string name, InstructionSetArchitecture architecture, OsType osType, bool hasDaq)
    {
      var process = ProcessUnit(name, 0.01);
      process.TargetSimulationModule = new TargetSimulationModuleModel { InstructionSetArchitecture = architecture, OsType = osType };
      process.ExperimentConfiguration.DsDaqService = new(new ServiceModel { Enabled = hasDaq });
      return process;
    }

    using var harness = new Harness(Application(
      Unit("A", InstructionSetArchitecture.IntelX86, OsType.Linux, true),
      Unit("B", InstructionSetArchitecture.x64, OsType.Linux, true),
      Unit("C", InstructionSetArchitecture.x86, OsType.Windows, true),
      Unit("D", InstructionSetArchitecture.x86, OsType.Linux, false),
      Unit("E", InstructionSetArchitecture.x86, OsType.Linux, true)));

    // Only A (IntelX86, Linux, DAQ) and E (x86, Linux, DAQ) are expected, in one message and in
    // unit order. B is excluded as x64, C as Windows and D for having no DAQ.
    Assert.EndsWith(") A, E", Assert.Single(harness.Messages(12)));
  }

  [Fact]
  public void AThirtyTwoBitUnitOnLinuxWithoutItsHostProgramIsReported()
  {
    var process = ProcessUnit("A", 0.01);
    process.TargetSimulationModule.InstructionSetArchitecture = InstructionSetArchitecture.x86;

    using (var harness = new Harness(Application(process)))
    {
      // With bin/x86 in place, PreLoad succeeds and message 11 is still expected once.
      harness.PreLoad();
      Assert.Single(harness.Messages(11));
    }

    using (var harness = new Harness(Application(process)))
    {
      // Directory.Delete without recursion needs bin/x86 under Root to exist and be empty;
      // otherwise the test fails at this line.
      Directory.Delete(Path.Combine(harness.Root, "bin", "x86"));
      Assert.Throws<InvalidOperationException>(() => harness.PreLoad());
      Assert.Single(harness.Messages(11));
    }
  }

  [Fact]
  public void AFailingStepStillEndsTheOtherUnitsStepsAndIsThrownWithTheirErrors()
  {
    using var harness = new Harness(Application(ProcessUnit("A", 0.01), ProcessUnit("B", 0.01)));
    // The scripted host makes A's step fail with "A cannot step".
    harness.Host.FailingSteps.Add("A");
    harness.Start();

    var error = Assert.Throws<AggregateException>(() => harness.Trigger(Ms(0)));

    Assert.Equal("A cannot step", Assert.Single(error.InnerExceptions).Message);
    // A's step is started but never ended, while B's step is both started and ended despite A's
    // failure, so the only inner exception comes from A.
    Assert.Equal(new[] { "A S", "B S", "B end" }, harness.Host.Calls.Where(call => call.StartsWith("A ") || call.StartsWith("B ")));
  }
}
