/*
 * Holds a fixed set of request metrics, each built from the thread-safe Counter below.
 * LabelledMetric creates one Counter per label on first use through a ConcurrentDictionary.
 * Counter stores its double value as the bits of a long and updates it with a compare-exchange
 * loop, so concurrent increments and decrements are not lost.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Garvovex.Connectors.Common
{
    /// <summary>
    /// The connector's request metrics: labelled metrics (the label is a command name or a data
    /// request type such as "getdata") and plain counters that are raised with ++ and lowered
    /// with --.
    /// </summary>
    public class ConnectorMetrics
    {
        public LabelledMetric DataRequestsSuccessCount { get; } = new LabelledMetric();
        public LabelledMetric DataRequestsCancelledCount { get; } = new LabelledMetric();
        public LabelledMetric DataRequestsInvalidCount { get; } = new LabelledMetric();
        public LabelledMetric DataRequestsFailedCount { get; } = new LabelledMetric();
        public LabelledMetric GetDataRequestFailedStates { get; } = new LabelledMetric();
        public LabelledMetric ActiveDataRequests { get; } = new LabelledMetric();
        public LabelledMetric CommandRequestCount { get; } = new LabelledMetric();
        public LabelledMetric CommandRequestSeconds { get; } = new LabelledMetric();
        public LabelledMetric CommandRequestQuantileSeconds { get; } = new LabelledMetric();
        public LabelledMetric CommandRequestSecondsBucket { get; } = new LabelledMetric();
        public LabelledMetric CommandRequestErrorCount { get; } = new LabelledMetric();
        public LabelledMetric CommandRequestInvalidCount { get; } = new LabelledMetric();

        /// <summary>
        /// These have setters because metrics.ActiveGetDataRequests++ compiles to get, operator ++
        /// and set; the operator returns the same instance, so the set stores the object it read.
        /// </summary>
        public Counter GetDataRequestsCancelledCount { get; set; } = new Counter();
        public Counter DataRequestsRejectedCount { get; set; } = new Counter();
        public Counter ActiveGetDataRequests { get; set; } = new Counter();
        public Counter ActiveCommandRequests { get; set; } = new Counter();

        /// <summary>
        /// A metric with one value per label.
        /// </summary>
        public class LabelledMetric
        {
            private readonly ConcurrentDictionary<string, Counter> values = new ConcurrentDictionary<string, Counter>();

            public Counter WithLabels(string label)
            {
                // A null label is mapped to the empty string because ConcurrentDictionary rejects
                // null keys. Under a race, GetOrAdd may run the factory twice, but only one
                // Counter is kept.
                return values.GetOrAdd(label ?? string.Empty, _ => new Counter());
            }

            /// <summary>
            /// This enumerates the live dictionary; concurrent additions do not throw, but the
            /// result is not a snapshot.
            /// </summary>
            public IEnumerable<KeyValuePair<string, Counter>> Labels => values;
        }

        /// <summary>
        /// A thread-safe value: Inc/Dec change it, Observe adds an observation (its value is the
        /// sum of the observations, Count their number).
        /// </summary>
        public class Counter
        {
            /// <summary>
            /// bits holds the IEEE 754 bits of the value, so zero bits mean 0.0; count changes only
            /// through Observe.
            /// </summary>
            private long bits;
            private long count;

            public double Value()
            {
                // Interlocked.Read keeps the 64-bit read atomic on 32-bit platforms.
                return System.BitConverter.Int64BitsToDouble(Interlocked.Read(ref bits));
            }

            public long Count => Interlocked.Read(ref count);

            public void Inc(double increment = 1)
            {
                long current, next;
                // The new sum is swapped in only if bits are still unchanged since the read;
                // otherwise the loop retries. If two threads call Inc(1) on 0.0, one stores 1.0
                // and the other sees the change, recomputes and stores 2.0.
                do
                {
                    current = Interlocked.Read(ref bits);
                    next = System.BitConverter.DoubleToInt64Bits(System.BitConverter.Int64BitsToDouble(current) + increment);
                }
                while (Interlocked.CompareExchange(ref bits, next, current) != current);
            }

            public void Dec(double decrement = 1)
            {
                // A decrement is an increment by the negated amount, so it uses the same retry
                // loop.
                Inc(-decrement);
            }

            public void Observe(double value)
            {
                // count and the value are updated in two separate steps, so a concurrent reader
                // can briefly see one without the other.
                Interlocked.Increment(ref count);
                Inc(value);
            }

            public static Counter operator ++(Counter counter)
            {
                // The operators change the counter in place instead of making a copy.
                counter.Inc();
                return counter;
            }

            public static Counter operator --(Counter counter)
            {
                counter.Dec();
                return counter;
            }
        }
    }
}
