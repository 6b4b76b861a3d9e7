namespace torneTec.Veos.Components.VpuManager.Internal
{
    using System;

    /// <summary>
    /// This class represents an integer timer with follow properties:
    ///   - local time changes in steps according to cycle time
    ///     --> local time is always a multiple of cycle time
    ///     
    ///   - drift and offset adaption can improve local time calculation
    ///     --> local time still is always a integer
    ///     --> next event time is calculated from the exact local time
    /// </summary>
    internal class IntTimer : ITimer
    {
        /// <summary>
        /// A value for the clock drift, compared to a master clock.
        /// </summary>
        private double drift;

        /// <summary>
        /// Factor to convert local time into global time without drift.
        /// </summary>
        private double factorLocalToGlobal;
 
        /// <summary>
        /// Current local time stamp in ticks.
        /// </summary>
        private ulong time;

        /// <summary>
        /// Local time stamp in ticks at which next event should occur.
        /// </summary>
        private ulong nextEvent;

        /// <summary>
        /// Indicates whether the timer is stopped or not.
        /// </summary>
        private bool timerStopped;

        /// <summary>
        /// Initializes a new instance of the <see cref="IntTimer"/> class.
        /// </summary>
        public IntTimer()
        {
            // Defaults give a 1 s tick, a cycle of one tick and no drift or offset, so local and
            // global time start out identical.
            this.TickTime = 1;
            this.drift = 0;
            this.Offset = 0;
            this.CycleTime = 1;

            // With drift 0 the factor is exactly 1; a drift of -1 would divide by zero and make
            // the factor infinite.
            this.factorLocalToGlobal = 1 / (1 + this.drift);

            this.timerStopped = false;
        }

        #region ITimer Members

        /// <summary>
        /// Gets or sets the drift which is the quotient of the skew by the correction period: 
        /// 
        /// Drift = Skew / CorrectionPeriod
        /// 
        /// A positive drift value equals a faster clock than the master clock.
        /// </summary>
        public double Drift
        {
            get
            {
                return this.drift;
            }

            set
            {
                // The factor must be recomputed together with the drift, since both global-time
                // properties read only the cached factor.
                this.drift = value;

                // update conversion factor local to global time
                this.factorLocalToGlobal = 1 / (1 + this.drift);
            }
        }

        /// <summary>
        /// Gets or sets the offset in [s] that is used on resync.
        /// </summary>
        public double Offset { get; set; }

        /// <summary>
        /// Gets or sets the period of one time tick in [s].
        /// </summary>
        public double TickTime { get; set; }

        /// <summary>
        /// Gets or sets the cycle time in ticks.
        /// </summary>
        public uint CycleTime { get; set; }

        /// <summary>
        /// Gets the local time. This equals to the tick counter multiplied by the tick time.
        /// </summary>
        public double LocalTime
        {
            get
            {
                // A stopped timer reports infinity, so comparisons treat its time and next event
                // as never reached.
                double retVal = double.PositiveInfinity;

                if (!this.timerStopped)
                {
                    retVal = this.time * this.TickTime;
                }

                return retVal;
            }
        }

        /// <summary>
        /// Gets the local time with the following observations:
        ///   - the local time represents a multiple of the cycle time
        ///   - the value has to be transformed from local time to global time using offset and drift
        ///   - the resulting value usually isn't a multiple of cycle time any longer
        /// </summary>
        public double LocalTimeAsGlobalTime
        {
            get
            {
                double retVal = double.PositiveInfinity;

                if (!this.timerStopped)
                {
                    // Offset is added in local seconds before drift scaling; e.g. time 100, tick
                    // 0.001, offset 0.5, drift 0.01 gives (0.1 + 0.5) / 1.01 ≈ 0.594059405940594.
                    retVal = this.factorLocalToGlobal * ((this.time * this.TickTime) + this.Offset);

                    // round to 13 digits after the comma to take sum in double precession loss into account
                    retVal = Math.Round(retVal, 13);
                }

                return retVal;
            }
        }

        /// <summary>
        /// Gets the next event local time. This equals to the next event timer tick value multiplied by the tick time.
        /// </summary>
        public double NextEventAtLocalTime
        {
            get
            {
                double retVal = double.PositiveInfinity;

                if (!this.timerStopped)
                {
                    retVal = this.nextEvent * this.TickTime;
                }

                return retVal;
            }
        }

        /// <summary>
        /// Gets the next event using the global time.
        /// </summary>
        public double NextEventAtGlobalTime
        {
            get
            {
                double retVal = double.PositiveInfinity;

                if (!this.timerStopped)
                {
                    // Uses the same transform as LocalTimeAsGlobalTime, so the two stay comparable
                    // when deciding whether the next event is due.
                    retVal = this.factorLocalToGlobal * ((this.nextEvent * this.TickTime) + this.Offset);

                    // round to 13 digits after the comma to take sum in double precession loss into account
                    retVal = Math.Round(retVal, 13);
                }

                return retVal;
            }
        }

        /// <summary>
        /// Initialize the timer with a global start time (e.g. "SIM_CurrentEventTime")
        /// </summary>
        /// <param name="globalTime">The global start time.</param>
        public void InitWithGlobalTime(double globalTime)
        {
            // initialize tick counter with the SIM time given in ticks
            this.time = (ulong)globalTime;

            // the first event occurs at the start time
            this.nextEvent = this.time;

            // start the timer
            this.timerStopped = false;
        }

        /// <summary>
        /// Scheduler modification: Update the timer ticks to next event.
        /// </summary>
        public void UpdateLocalTime()
        {
            // Jumps directly to the scheduled event tick, which keeps time a whole multiple of
            // CycleTime after the start tick; call StepToNextEvent afterwards to schedule the next
            // one.
            this.time = this.nextEvent;
        }

        /// <summary>
        /// Make the timer tick to the next event.
        /// </summary>
        public void StepToNextEvent()
        {
            // calculate time of next event
            this.nextEvent += this.CycleTime;
        }

        /// <summary>
        /// Stop the timer.
        /// </summary>
        public void StopTimer()
        {
            // stop timer
            this.timerStopped = true;
        }

        #endregion
    }
}
