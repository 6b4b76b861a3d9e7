/*
 * Checks how SimulationTimeConverter maps between global and local time for an offset and a drift,
 * which units count as drifting, and which constructor arguments it rejects.
 */
using System;

using torneTec.Veos.Components.VpuManager.Internal.Helpers;
using torneTec.Veos.Libraries.SimulationCore.Timers;

using Xunit;

namespace torneTec.Veos.Components.VpuManager.Tests;

public sealed class SimulationTimeConverterTests
{
  private static SimulationTime Seconds(double seconds) => SimulationTime.FromSeconds(seconds);

  [Fact]
  public void ConvertsBothWaysWithOffsetAndDrift()
  {
    var drifting = new SimulationTimeConverter(Seconds(0.5), 0.001);
    var shifted = new SimulationTimeConverter(Seconds(-0.5), 0);

    // Local time runs 1.001 times as fast as global time and lags it by the offset.
    Assert.Equal(Seconds(0.501), drifting.ConvertGlobalTimeToLocalTime(Seconds(1)));
    // Local 0.501 s maps back through (0.501 + 0.5) / 1.001 = 1 s; with an offset of −0.5 s the
    // same rules give 1.5 s and 0.5 s.
    Assert.Equal(Seconds(1), drifting.ConvertLocalTimeToGlobalTime(Seconds(0.501)));
    Assert.Equal(Seconds(1.5), shifted.ConvertGlobalTimeToLocalTime(Seconds(1)));
    Assert.Equal(Seconds(0.5), shifted.ConvertLocalTimeToGlobalTime(Seconds(1)));
    // Only a drift or a positive offset makes a unit drifting.
    Assert.True(drifting.IsDrifting);
    Assert.False(shifted.IsDrifting);
    Assert.True(new SimulationTimeConverter(Seconds(0.5), 0).IsDrifting);
    // 1 + 1e-16 equals 1 in double arithmetic, and such a drift is expected not to count.
    Assert.False(new SimulationTimeConverter(SimulationTime.Zero, 1e-16).IsDrifting);
  }

  [Theory]
  [InlineData(double.NaN)]
  [InlineData(double.PositiveInfinity)]
  [InlineData(double.MaxValue)]
  [InlineData(-1.0)]
  [InlineData(-2.0)]
  public void RejectsADriftThatBreaksTheTimeScale(double drift)
  {
    // A drift of -1 makes the factor 1 + drift zero and -2 makes it negative; each is expected to
    // throw with ParamName "drift".
    Assert.Equal("drift", Assert.Throws<ArgumentOutOfRangeException>(() => new SimulationTimeConverter(SimulationTime.Zero, drift)).ParamName);
  }

  [Fact]
  public void RejectsNoTimeAsOffset()
  {
    Assert.Equal("offset", Assert.Throws<ArgumentOutOfRangeException>(() => new SimulationTimeConverter(SimulationTime.NoTime, 0)).ParamName);
  }
}
