using System;
using System.Runtime.CompilerServices;

using torneTec.Veos.Libraries.SimulationCore.Timers;

namespace torneTec.Veos.Components.VpuManager.Internal.Helpers;

/// <summary>
/// Class for converting a global time to a local time and vice versa.
/// </summary>
public sealed class SimulationTimeConverter
{
    private readonly double factorGlobalToLocal;
    private readonly double factorLocalToGlobal;
    private readonly SimulationTime offset;
    private readonly bool useFactor;

    /// <summary>
    /// Initializes a new instance of the <see cref="SimulationTimeConverter"/> class.
    /// </summary>
    /// <param name="offset">Difference between local and global time in zero drift.</param>
    /// <param name="drift">Local drift to calculate local time.</param>
    public SimulationTimeConverter(SimulationTime offset, double drift)
    {
        ValidateOffset(offset);
        ValidateDrift(drift);

        this.offset = offset;
        this.factorGlobalToLocal = 1.0 + drift;
        // Drifts within 1e-15 of zero are treated as none, so the exact TimeSpan-style path is
        // used and no floating-point rounding is introduced.
        this.useFactor = Math.Abs(drift) > 1e-15;
        // Only a positive offset counts; a negative offset with zero drift still shifts times but
        // leaves IsDrifting false.
        this.IsDrifting = this.useFactor || this.offset > SimulationTime.Zero;
        // Inverse of the global-to-local factor, so local-to-global undoes the forward conversion.
        // Example: drift 0.001 gives 1.001 forward and about 0.999001 back.
        this.factorLocalToGlobal = 1.0 / this.factorGlobalToLocal;
    }

    /// <summary>
    /// Gets if drifting is used or not.
    /// </summary>
    public bool IsDrifting { get; }

    /// <summary>
    /// Convert a global time to a local time.
    /// </summary>
    /// <param name="globalTime">The global time.</param>
    /// <returns>The corresponding local time with drift and/or offset applied.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public SimulationTime ConvertGlobalTimeToLocalTime(SimulationTime globalTime)
    {
        if (this.useFactor)
        {
            // Scaling is applied before the offset is subtracted; the reverse conversion adds the
            // offset back before dividing, so the two stay inverse.
            return SimulationTime.FromSeconds(globalTime.TotalSeconds * this.factorGlobalToLocal) - this.offset;
        }
        else
        {
            return globalTime - this.offset;
        }
    }

    /// <summary>
    /// Convert a local time to a global time.
    /// </summary>
    /// <param name="localTime">The local time.</param>
    /// <returns>The corresponding global time with drift and/or offset applied.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public SimulationTime ConvertLocalTimeToGlobalTime(SimulationTime localTime)
    {
        if (this.useFactor)
        {
            return SimulationTime.FromSeconds((localTime + this.offset).TotalSeconds * this.factorLocalToGlobal);
        }
        else
        {
            return localTime + this.offset;
        }
    }

    private static void ValidateOffset(SimulationTime offset)
    {
        if (offset.IsNoTime)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }
    }

    private static void ValidateDrift(double drift)
    {
        // Drift at or below -1 would make the factor zero or negative, which breaks the 1/factor
        // inverse and reverses time; values within 1e-15 of -1 are rejected for the same reason.
        if (double.IsNaN(drift) || double.IsInfinity(drift) || drift >= double.MaxValue
            || Math.Abs(drift + 1.0) < 1e-15 || drift < -1.0)
        {
            throw new ArgumentOutOfRangeException(nameof(drift));
        }
    }
}
