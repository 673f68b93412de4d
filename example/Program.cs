using System;
using System.Diagnostics;
using ValreNex.Utilities.PerformanceCountersHelper;

namespace ValreNex.Utilities.PerformanceCountersHelper.Example
{
    /// <summary>
    /// Registers a category, counts on its counters and removes a second category.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Runs each step in the order a user would and prints what comes back.
        /// </summary>
        public static void Main()
        {
            // Describe the counters, register the category and load its counters.
            InstrumentationItem[] counters = new InstrumentationItem[]
            {
                new InstrumentationItem("Requests", "Requests handled", PerformanceCounterType.NumberOfItems64),
                new InstrumentationItem("Queue length", "Requests waiting", PerformanceCounterType.NumberOfItems64)
            };
            CountersEnvoy envoy = CountersEnvoy.Instance;
            envoy.InitializeCategory("Example Service", "Counters of the example service", true, counters);
            envoy.InitializeCounters("Example Service", counters);

            CounterInstanceEnvoy requests = envoy.CounterRef("Example Service", "Requests");
            CounterInstanceEnvoy queue = envoy.CounterRef("Example Service", "Queue length");

            // Count on the default instance and on a named one.
            Console.WriteLine("Requests Increment: " + requests.Increment());
            Console.WriteLine("Requests IncrementBy(4): " + requests.IncrementBy(4));
            Console.WriteLine("Requests Decrement: " + requests.Decrement());
            Console.WriteLine("Requests[worker-1] Increment: " + requests.Increment("worker-1"));
            Console.WriteLine("Requests[worker-1] IncrementBy(2): " + requests.IncrementBy("worker-1", 2));

            // Set and read raw values.
            queue.RawValue(10);
            Console.WriteLine("Queue length RawValue: " + queue.RawValue());
            queue.RawValue("worker-1", 3);
            Console.WriteLine("Queue length[worker-1] RawValue: " + queue.RawValue("worker-1"));

            // Set every loaded counter back to zero.
            envoy.ResetAll();
            Console.WriteLine("After ResetAll, Requests: " + requests.RawValue() + ", Queue length: " + queue.RawValue());

            // Remove a category whose counters this process never opened.
            envoy.InitializeCategory("Example Scratch", "A category to remove", false,
                new InstrumentationItem[] { new InstrumentationItem("Unused", "Never opened", PerformanceCounterType.NumberOfItems32) });
            Console.WriteLine("Example Scratch exists: " + PerformanceCounterCategory.Exists("Example Scratch"));
            envoy.RemoveCategory("Example Scratch");
            Console.WriteLine("After RemoveCategory, Example Scratch exists: " + PerformanceCounterCategory.Exists("Example Scratch"));

            CounterInstanceEnvoy.CloseSharedResources();
        }
    }
}
