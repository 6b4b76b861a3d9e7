using System;
using System.Collections.Generic;
using System.Threading;

using torneTec.Veos.Components.VpuHostAccess;
using torneTec.Veos.Libraries.SimulationCore;
using torneTec.Veos.Libraries.VeosCore.Logging;

namespace torneTec.Veos.Components.VpuManager.Internal.Helpers;

/// <summary>
/// Detector of not responding host processes.
/// </summary>
public sealed class NotRespondingDetector : IDisposable
{
    private const string ThreadName = "Responding Detector Thread";

    private readonly TimeSpan detectingInterval;
    /// <summary>
    /// Guards both this set and notRespondingItems; every access to either collection takes this
    /// lock, including the detector thread's whole pass.
    /// </summary>
    private readonly HashSet<IRespondingDetectable> detectableItems = new HashSet<IRespondingDetectable>();
    /// <summary>
    /// Maps each item currently judged not responding to the UTC time its stuck call began, so each
    /// item raises NotRespondingDetected only once per episode.
    /// </summary>
    private readonly Dictionary<IRespondingDetectable, DateTime> notRespondingItems = new Dictionary<IRespondingDetectable, DateTime>();
    private readonly ManualResetEvent stopDetectorThreadEvent = new ManualResetEvent(false);
    private volatile bool cancelOnDetection;
    private Thread detectorThread;
    private TimeSpan notRespondingBarrier;

    /// <summary>
    /// Initializes a new instance of the <see cref="NotRespondingDetector"/> class.
    /// </summary>
    /// <param name="detectingInterval">Interval in which the comm partners are checked.</param>
    public NotRespondingDetector(TimeSpan detectingInterval)
    {
        this.detectingInterval = detectingInterval;

        // A zero or negative interval disables detection entirely; Start then returns without
        // creating a thread.
        if (this.detectingInterval <= TimeSpan.Zero)
        {
            LogFile.Default.Trace(VpuManagerComponent.ModuleName, "Responding Detector Thread will not be started.");
        }
    }

    /// <summary>
    /// Event which is triggered if a host process is not responding.
    /// </summary>
    public event EventHandler<NotRespondingDetectorEventArgs> NotRespondingDetected;

    /// <summary>
    /// Event which is triggered if a previously not responding host process is responding again.
    /// </summary>
    public event EventHandler<RespondingDetectorEventArgs> RespondingDetected;

    /// <summary>
    /// Cancel the elapsed host process boundaries after not responding was detected.
    /// </summary>
    public bool CancelOnDetection
    {
        set
        {
            this.cancelOnDetection = value;
        }
    }

    /// <summary>
    /// Disposes this instance of <see cref="NotRespondingDetector"/>.
    /// </summary>
    public void Dispose()
    {
        this.Stop();

        this.stopDetectorThreadEvent.Dispose();
    }

    /// <summary>
    /// Add item which should be detected by this instance of <see cref="NotRespondingDetector"/>.
    /// </summary>
    /// <param name="detectable">Item which should be detected.</param>
    public void Add(IRespondingDetectable detectable)
    {
        lock (this.detectableItems)
        {
            this.detectableItems.Add(detectable);
        }
    }

    /// <summary>
    /// Remove item from this instance of <see cref="NotRespondingDetector"/> so it will be not detected anymore.
    /// </summary>
    /// <param name="detectable">Item which should be removed.</param>
    public void Remove(IRespondingDetectable detectable)
    {
        lock (this.detectableItems)
        {
            this.detectableItems.Remove(detectable);
            this.notRespondingItems.Remove(detectable);
        }
    }

    /// <summary>
    /// Start responding detection.
    /// </summary>
    /// <param name="notRespondingBarrier">Amount of time as a barrier to detect not responding.</param>
    public void Start(TimeSpan notRespondingBarrier)
    {
        // Stopping first means repeated Start calls never leave two detector threads running, and
        // clears state left from the previous run.
        this.Stop();

        if (this.detectingInterval <= TimeSpan.Zero)
        {
            return;
        }

        this.notRespondingBarrier = notRespondingBarrier;
        // Each run starts without cancelling; callers must set CancelOnDetection again after Start
        // if they want it.
        this.CancelOnDetection = false;

        // Clears a Set left by an earlier Stop so the new thread does not exit on its first wait.
        this.stopDetectorThreadEvent.Reset();
        this.detectorThread = new Thread(this.Detecting)
        {
            IsBackground = true,
            Name = ThreadName
        };

        LogFile.Default.Trace(VpuManagerComponent.ModuleName, "Starting Responding Detector Thread...");

        this.detectorThread.Start();
    }

    /// <summary>
    /// Stop responding detection.
    /// </summary>
    public void Stop()
    {
        // Exchange lets only one caller take and join the thread, so concurrent Stop or Dispose
        // calls do not join twice.
        Thread localDetectorThread = Interlocked.Exchange(ref this.detectorThread, null);
        if (localDetectorThread != null)
        {
            LogFile.Default.Trace(VpuManagerComponent.ModuleName, "Stopping Responding Detector Thread...");

            this.stopDetectorThreadEvent.Set();
            // Join must happen outside the lock, because the detector thread holds that lock
            // during each pass.
            localDetectorThread.Join();
        }

        lock (this.detectableItems)
        {
            this.notRespondingItems.Clear();
        }
    }

    private void Detecting()
    {
        LogFile.Default.Trace(VpuManagerComponent.ModuleName, "Responding Detector Thread started.");

        try
        {
            this.DetectingInternal();
        }
        catch (Exception ex)
        {
            // Any exception from a detectable item or an event handler ends detection and asks the
            // simulator to shut down instead of being lost on a background thread.
            KernelDataForwarder.Instance.RequestSimulatorShutdown(VpuManagerComponent.ModuleName, ex, "detecting not responding host processes");
        }

        LogFile.Default.Trace(VpuManagerComponent.ModuleName, "Responding Detector Thread stopped.");
    }

    private void DetectingInternal()
    {
        // The wait doubles as the poll delay; a Set from Stop ends the loop at once instead of
        // after a full interval.
        while (!this.stopDetectorThreadEvent.WaitOne(this.detectingInterval))
        {
            lock (this.detectableItems)
            {
                foreach (IRespondingDetectable detectableItem in this.detectableItems)
                {
                    // A duration equal to the barrier still counts as responding; only a strictly
                    // larger one is flagged.
                    var currentDuration = detectableItem.DurationOfCurrentEndCall;
                    if (currentDuration > this.notRespondingBarrier)
                    {
                        // not responding
                        if (!this.notRespondingItems.TryGetValue(detectableItem, out var _))
                        {
                            // first time detected
                            this.notRespondingItems.Add(detectableItem, DateTime.UtcNow - currentDuration);

                            // Handlers run on the detector thread while the lock is held, so
                            // calling Add, Remove or Stop from a handler blocks or deadlocks.
                            NotRespondingDetected?.Invoke(this, new NotRespondingDetectorEventArgs(detectableItem));
                        }
                    }
                    else
                    {
                        // responding or responding again
                        if (this.notRespondingItems.Remove(detectableItem, out DateTime notRespondingSince))
                        {
                            RespondingDetected?.Invoke(this, new RespondingDetectorEventArgs(detectableItem, DateTime.UtcNow - notRespondingSince));
                        }
                    }
                }

                // Cancellation repeats every interval for each item still not responding, not only
                // when it is first detected.
                if (this.cancelOnDetection)
                {
                    foreach (IRespondingDetectable detectableItem in this.notRespondingItems.Keys)
                    {
                        // Skips the remaining cancels once Stop has signalled, so shutdown is not
                        // delayed by further cancel calls.
                        if (!this.stopDetectorThreadEvent.WaitOne(0))
                        {
                            detectableItem.Cancel();
                        }
                    }
                }
            }
        }
    }
}
