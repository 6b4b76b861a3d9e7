/*
 * Groups trigger events so they fire together, with a static lookup mapping each event id to the
 * group that last received it. Add records an event in both places, Remove finds the group through
 * the lookup and cancels the event there, and Trigger fires a snapshot of a group's events. When
 * both locks are held, the lookup is always taken before the group.
 */
using System.Collections.Generic;

namespace torneTec.Veos.Components.VpuManager.Internal.SimCommands
{
    /// <summary>
    /// Two ids are equal only when both the id and the application id match, so equal numeric ids
    /// from different applications stay distinct keys.
    /// </summary>
    internal readonly struct TriggerEventId(uint id, uint applicationId) : System.IEquatable<TriggerEventId>
    {
        public uint Id { get; } = id;

        private uint ApplicationId { get; } = applicationId;

        public bool Equals(TriggerEventId other) =>
            this.ApplicationId == other.ApplicationId && this.Id == other.Id;

        public override bool Equals(object obj) =>
            obj is TriggerEventId id && this.Equals(id);

        public override int GetHashCode() => ((int)this.ApplicationId * 397) ^ (int)this.Id;
    }

    internal sealed class TriggerEvents
    {
        /// <summary>
        /// An id with no lookup entry is ignored; otherwise the entry is dropped and the first
        /// matching event in its group is cancelled and removed.
        /// </summary>
        public static void Remove(TriggerEventId triggerEventId)
        {
            lock (TriggerEventsLookup)
            {
                if (TriggerEventsLookup.TryGetValue(triggerEventId, out TriggerEvents triggerEvents))
                {
                    TriggerEventsLookup.Remove(triggerEventId);
                    triggerEvents.RemoveById(triggerEventId);
                }
            }
        }

        public void Add(TriggerEvent triggerEvent)
        {
            // The lookup is locked before the group, in the same order as Remove, so an add and a
            // remove on two threads cannot deadlock.
            lock (TriggerEventsLookup)
            {
                lock (this.triggerEvents)
                {
                    this.triggerEvents.Add(triggerEvent);
                }

                // Adding the same id again leaves only the latest group in the lookup, while both
                // list entries remain.
                TriggerEventsLookup[triggerEvent.TriggerEventId] = this;
            }
        }

        public void Trigger()
        {
            TriggerEvent[] events;
            lock (this.triggerEvents)
            {
                if (this.triggerEvents.Count == 0)
                {
                    return;
                }

                events = new TriggerEvent[this.triggerEvents.Count];
                this.triggerEvents.CopyTo(events);
            }

            // Events run on the copy outside the group lock and stay in the list afterwards, so a
            // later Trigger fires them again.
            foreach (TriggerEvent ev in events)
            {
                ev.Trigger();
            }
        }

        private void RemoveById(TriggerEventId triggerEventId)
        {
            lock (this.triggerEvents)
            {
                for (int i = 0; i < this.triggerEvents.Count; i++)
                {
                    if (this.triggerEvents[i].TriggerEventId.Equals(triggerEventId))
                    {
                        this.triggerEvents[i].Cancel();
                        this.triggerEvents.RemoveAt(i);
                        return;
                    }
                }
            }
        }

        private readonly List<TriggerEvent> triggerEvents = new(16);

        private static readonly Dictionary<TriggerEventId, TriggerEvents> TriggerEventsLookup = [];
    }
}
