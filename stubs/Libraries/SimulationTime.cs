// Stand-in for the simulator host's simulation time: a value type in nanoseconds.
using System;
using System.Globalization;

namespace torneTec.Veos.Libraries.SimulationCore.Timers;

/// <summary>
/// A point or span of simulated time in whole nanoseconds. NoTime stands for no time at all and
/// compares below every real time; a value that cannot be represented throws
/// ArgumentOutOfRangeException carrying the value in seconds.
/// </summary>
public readonly struct SimulationTime : IEquatable<SimulationTime>, IComparable<SimulationTime>
{
  private const double NanosecondsPerSecond = 1e9;

  private readonly long nanoseconds;

  private SimulationTime(long nanoseconds)
  {
    this.nanoseconds = nanoseconds;
  }

  public static SimulationTime Zero => new(0);

  public static SimulationTime NoTime => new(long.MinValue);

  public bool IsNoTime => nanoseconds == long.MinValue;

  public long TotalNanoseconds => nanoseconds;

  public double TotalSeconds => nanoseconds / NanosecondsPerSecond;

  public static SimulationTime FromNanoseconds(long nanoseconds) => new(nanoseconds);

  public static SimulationTime FromSeconds(double seconds)
  {
    double nanoseconds = Math.Round(seconds * NanosecondsPerSecond);
    // Above NoTime and below 2^63; NaN fails both comparisons.
    if (!(nanoseconds > long.MinValue && nanoseconds < -(double)long.MinValue))
    {
      throw OutOfRange(seconds);
    }

    return new((long)nanoseconds);
  }

  public static SimulationTime operator +(SimulationTime left, SimulationTime right) => FromExactNanoseconds((Int128)left.nanoseconds + right.nanoseconds);

  public static SimulationTime operator -(SimulationTime left, SimulationTime right) => FromExactNanoseconds((Int128)left.nanoseconds - right.nanoseconds);

  public static bool operator ==(SimulationTime left, SimulationTime right) => left.nanoseconds == right.nanoseconds;

  public static bool operator !=(SimulationTime left, SimulationTime right) => left.nanoseconds != right.nanoseconds;

  public static bool operator <(SimulationTime left, SimulationTime right) => left.nanoseconds < right.nanoseconds;

  public static bool operator >(SimulationTime left, SimulationTime right) => left.nanoseconds > right.nanoseconds;

  public static bool operator <=(SimulationTime left, SimulationTime right) => left.nanoseconds <= right.nanoseconds;

  public static bool operator >=(SimulationTime left, SimulationTime right) => left.nanoseconds >= right.nanoseconds;

  public int CompareTo(SimulationTime other) => nanoseconds.CompareTo(other.nanoseconds);

  public bool Equals(SimulationTime other) => nanoseconds == other.nanoseconds;

  public override bool Equals(object obj) => obj is SimulationTime other && Equals(other);

  public override int GetHashCode() => nanoseconds.GetHashCode();

  public override string ToString()
  {
    return IsNoTime ? "no time" : TotalSeconds.ToString("0.#########", CultureInfo.InvariantCulture) + " s";
  }

  private static SimulationTime FromExactNanoseconds(Int128 nanoseconds)
  {
    if (nanoseconds <= long.MinValue || nanoseconds > long.MaxValue)
    {
      throw OutOfRange((double)nanoseconds / NanosecondsPerSecond);
    }

    return new((long)nanoseconds);
  }

  private static ArgumentOutOfRangeException OutOfRange(double seconds)
  {
    return new ArgumentOutOfRangeException(nameof(seconds), seconds, "The simulation time cannot be represented.");
  }
}
