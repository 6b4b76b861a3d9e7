/*
 * Watches a set of items from a background thread and reports those whose current end call has run
 * longer than a timeout. Start copies the items and launches the thread, which polls every 100 ms
 * until Stop signals the event and joins it. Each poll raises NotRespondingDetected for every
 * overdue item. When abort mode is on, each poll also calls Abort on every item still recorded as
 * overdue. An unexpected failure in the thread logs the error and requests a simulator shutdown.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using torneTec.Veos.Components.VpuHostAccess;
using torneTec.Veos.Libraries.SimulationCore;
using torneTec.Veos.Libraries.SimulationCore.Messages;
using torneTec.Veos.Libraries.VeosCore.Logging;


namespace torneTec.Veos.Components.VpuManager.Internal
{
  public sealed class NotRespondingDetector : IDisposable
  {
    public event EventHandler<NotRespondingDetectorEventArgs> NotRespondingDetected;

    private const string DetectorThreadName = "Responding Detector Thread";

    private readonly List<IRespondingDetectable> detectableItems = new List<IRespondingDetectable>();
    private readonly HashSet<IRespondingDetectable> notRespondingItems = new HashSet<IRespondingDetectable>();
    private readonly AutoResetEvent stopDetectorThread = new AutoResetEvent(false);

    /// <summary>
    /// Volatile because the setter runs on the caller's thread while the detector thread reads the
    /// flag on every poll.
    /// </summary>
    private volatile bool abortOnDetection;

    private Thread detectorThread;
    private TimeSpan detectionTimeout;

    private bool isRunning = false;

    public bool AbortOnDetection
    {
      set
      {
        this.abortOnDetection = value;
      }
    }

    /// <summary>
    /// A second Start while running is ignored, keeping the first item list and timeout. Abort mode
    /// is reset to off on each start, so it must be set again afterwards.
    /// </summary>
    public void Start(IEnumerable<IRespondingDetectable> detectables, TimeSpan detectionTimeout)
    {
      if (this.isRunning)
      {
        return;
      }

      new TraceMessage(Properties.Resources.NotRespondingDetector_Start).Submit();

      this.detectionTimeout = detectionTimeout;
      this.AbortOnDetection = false;

      this.detectableItems.Clear();
      this.detectableItems.AddRange(detectables);
      this.notRespondingItems.Clear();
      // Clears any stop signal still pending, which would otherwise end the new thread on its
      // first wait.
      this.stopDetectorThread.Reset();
      // A background thread does not keep the process alive if Stop is never called.
      this.detectorThread = new Thread(this.DoDetecting) { IsBackground = true, Name = DetectorThreadName };
      this.detectorThread.Start();
      this.isRunning = true;
    }

    public void Stop()
    {
      if (!this.isRunning)
      {
        return;
      }

      new TraceMessage(Properties.Resources.NotRespondingDetector_Stop).Submit();

      this.stopDetectorThread.Set();
      // Join waits until the current poll finishes, so the item list is cleared only once the
      // thread no longer reads it.
      this.detectorThread.Join();
      this.detectorThread = null;
      this.detectableItems.Clear();

      this.isRunning = false;
    }

    private void DoDetecting()
    {
      try
      {
        // WaitOne returns false on timeout, so the loop polls every 100 ms and ends as soon as
        // Stop sets the event.
        while (!this.stopDetectorThread.WaitOne(TimeSpan.FromMilliseconds(100)))
        {
          foreach (var detectable in this.detectableItems)
          {
            // The event fires on every poll while an item stays overdue, not just once. An item
            // that recovers is dropped from the overdue set.
            if (detectable.DurationOfCurrentEndCall > this.detectionTimeout)
            {
              this.notRespondingItems.Add(detectable);

              this.NotRespondingDetected?.Invoke(this, new NotRespondingDetectorEventArgs(detectable));
            }
            else
            {
              this.notRespondingItems.Remove(detectable);
            }
          }

          if (this.abortOnDetection)
          {
            foreach (var notRespondingItem in this.notRespondingItems)
            {
              // Repeated on each poll while abort mode stays on. VpuBase.Abort also checks its own
              // AbortionTimeout before aborting anything.
              notRespondingItem.Abort();
            }
          }
        }
      }
      catch (Exception exception)
      {
        LogFile.Default.Error($"Unexpected error in {DetectorThreadName}. The thread will be stopped. Reason: {exception}");
        new ErrorMessage(Properties.Resources.NotRespondingDetector_UnexpectedException).Submit();
        KernelDataForwarder.Instance.RequestSimulatorShutdown();
      }
    }

    public void Dispose()
    {
      this.Stop();
    }
  }

  public sealed class NotRespondingDetectorEventArgs : EventArgs
  {
    internal NotRespondingDetectorEventArgs(IRespondingDetectable detectable)
    {
      this.Detectable = detectable;
    }

    public IRespondingDetectable Detectable { get; }
  }
}
