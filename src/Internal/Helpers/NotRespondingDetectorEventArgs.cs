using System;

using torneTec.Veos.Components.VpuHostAccess;

namespace torneTec.Veos.Components.VpuManager.Internal.Helpers;

/// <summary>
/// Event arguments used if a host process is not responding.
/// </summary>
public sealed class NotRespondingDetectorEventArgs : EventArgs
{
    /// <summary>
    /// Initializes a new instance of the <see cref="NotRespondingDetectorEventArgs"/> class.
    /// </summary>
    /// <param name="detectable">Host process object which provides <see cref="IRespondingDetectable.DurationOfCurrentEndCall">DurationOfCurrentCall</see>.</param>
    public NotRespondingDetectorEventArgs(IRespondingDetectable detectable)
    {
        // Refers to the item that crossed the barrier; no duration is attached because the item is
        // still stuck when this is raised.
        this.Detectable = detectable;
    }

    /// <summary>
    /// Gets the host process object which provides <see cref="IRespondingDetectable.DurationOfCurrentEndCall">DurationOfCurrentCall</see>.
    /// </summary>
    public IRespondingDetectable Detectable { get; }
}
