using System;

using torneTec.Veos.Components.VpuHostAccess;

namespace torneTec.Veos.Components.VpuManager.Internal.Helpers;

/// <summary>
/// Event arguments used if a previously not responding host process is responding again.
/// </summary>
public sealed class RespondingDetectorEventArgs : EventArgs
{
    /// <summary>
    /// Initializes a new instance of the <see cref="RespondingDetectorEventArgs"/> class.
    /// </summary>
    /// <param name="detectable">Host process object which provides <see cref="IRespondingDetectable.DurationOfCurrentEndCall">DurationOfCurrentCall</see>.</param>
    /// <param name="duration">Duration the host process was not responding.</param>
    public RespondingDetectorEventArgs(IRespondingDetectable detectable, TimeSpan duration)
    {
        this.Detectable = detectable;
        // Measured from the backdated start of the stuck call to the moment responding was seen,
        // so it includes the time before the barrier was crossed.
        this.Duration = duration;
    }

    /// <summary>
    /// Gets the host process object which provides <see cref="IRespondingDetectable.DurationOfCurrentEndCall">DurationOfCurrentCall</see>.
    /// </summary>
    public IRespondingDetectable Detectable { get; }

    /// <summary>
    /// Gets duration the host process was not responding.
    /// </summary>
    public TimeSpan Duration { get; }
}
