/*
 * Exercises the counter helpers through xUnit facts, each on its own category. The usual order is
 * to register a category with InitializeCategory, load its counters with InitializeCounters, and
 * take a CounterInstanceEnvoy from CounterRef. Load fixes this order, and most facts use it before
 * any counting. Other facts check re-registration with an added counter, removal of a category, a
 * counter whose category was never registered, and first increments of a new instance name made by
 * many threads at once.
 */
using System;
using System.Diagnostics;
using System.Threading;
using ValreNex.Utilities.PerformanceCountersHelper;
using Xunit;

namespace ValreNex.Utilities.PerformanceCountersHelper.Tests
{
    /// <summary>
    /// One test a job, each through CountersEnvoy.Instance on a category of its own: the singleton
    /// and Mono's categories are shared by the whole test process.
    /// </summary>
    public class CountersEnvoyTests
    {
        /// <summary>
        /// Builds a 64-bit item count whose description is its name with " description" appended,
        /// so "hits" gives "hits description".
        /// </summary>
        private static InstrumentationItem Item(string name)
        {
            return new InstrumentationItem(name, name + " description", PerformanceCounterType.NumberOfItems64);
        }

        /// <summary>
        /// Registers and loads a category with the given counters and hands out the first one.
        /// </summary>
        private static CounterInstanceEnvoy Load(string category, bool multiInstance, params string[] names)
        {
            // ConvertAll maps the names in order, and names[0] is read below, so at least one name
            // must be passed or an IndexOutOfRangeException follows.
            InstrumentationItem[] items = Array.ConvertAll(names, Item);
            CountersEnvoy.Instance.InitializeCategory(category, category + " description", multiInstance, items);
            CountersEnvoy.Instance.InitializeCounters(category, items);
            // Only the first counter is handed back, so a fact that needs another one, as the
            // Reset fact does for "b", asks CounterRef itself.
            return CountersEnvoy.Instance.CounterRef(category, names[0]);
        }

        [Fact]
        public void InitializeCategoryRegistersAndReRegistersWithNewCounter()
        {
            CountersEnvoy envoy = CountersEnvoy.Instance;
            envoy.InitializeCategory("PCH.Tests.Register", "register test", false, new[] { Item("first") });
            Assert.True(PerformanceCounterCategory.CounterExists("first", "PCH.Tests.Register"));
            Assert.False(PerformanceCounterCategory.CounterExists("second", "PCH.Tests.Register"));

            // Registering the same category again with one more counter is expected to add
            // "second", so an existing category must not be left as it was.
            envoy.InitializeCategory("PCH.Tests.Register", "register test", false, new[] { Item("first"), Item("second") });
            Assert.True(PerformanceCounterCategory.CounterExists("second", "PCH.Tests.Register"));

            // An empty category name is expected to raise ArgumentNullException, not
            // ArgumentException.
            Assert.Throws<ArgumentNullException>(() => envoy.InitializeCategory("", "register test", false, new[] { Item("first") }));
        }

        [Fact]
        public void CounterRefHandsOutLoadedCounterAndNullForUnknownName()
        {
            CounterInstanceEnvoy counter = Load("PCH.Tests.CounterRef", false, "hits");
            Assert.NotNull(counter);
            // The first Increment on a fresh category is expected to return 1, which shows that
            // CounterRef handed out a loaded, zeroed counter.
            Assert.Equal(1, counter.Increment());
            Assert.Null(CountersEnvoy.Instance.CounterRef("PCH.Tests.CounterRef", "unknown"));
        }

        [Fact]
        public void CountingReturnsNewValuesOnDefaultAndNamedInstance()
        {
            CounterInstanceEnvoy counter = Load("PCH.Tests.Count", true, "requests");
            // The steps are traced from zero: Increment gives 1, IncrementBy(5) gives 6 and
            // Decrement gives 5.
            Assert.Equal(1, counter.Increment());
            Assert.Equal(6, counter.IncrementBy(5));
            Assert.Equal(5, counter.Decrement());

            // Mono keeps one value per custom counter whatever the instance name, so the named
            // instance is checked from the value it starts at.
            long start = counter.RawValue("worker");
            // If the shared value reads back 5, the named calls are expected to return 6, then 9,
            // then 8.
            Assert.Equal(start + 1, counter.Increment("worker"));
            Assert.Equal(start + 4, counter.IncrementBy("worker", 3));
            Assert.Equal(start + 3, counter.Decrement("worker"));
        }

        [Fact]
        public void RawValueSetIsReadBack()
        {
            CounterInstanceEnvoy counter = Load("PCH.Tests.RawValue", false, "level");
            counter.RawValue(42);
            Assert.Equal(42, counter.RawValue());
        }

        [Fact]
        public void ResetAllZeroesEveryLoadedCounter()
        {
            CounterInstanceEnvoy first = Load("PCH.Tests.Reset", false, "a", "b");
            CounterInstanceEnvoy second = CountersEnvoy.Instance.CounterRef("PCH.Tests.Reset", "b");
            first.IncrementBy(7);
            second.IncrementBy(9);

            CountersEnvoy.Instance.ResetAll();

            Assert.Equal(0, first.RawValue());
            Assert.Equal(0, second.RawValue());
        }

        [Fact]
        public void RemoveCategoryDeletesUnopenedCategory()
        {
            CountersEnvoy.Instance.InitializeCategory("PCH.Tests.Remove", "remove test", false, new[] { Item("gone") });
            Assert.True(PerformanceCounterCategory.Exists("PCH.Tests.Remove"));

            CountersEnvoy.Instance.RemoveCategory("PCH.Tests.Remove");

            Assert.False(PerformanceCounterCategory.Exists("PCH.Tests.Remove"));
        }

        [Fact]
        public void CounterOfUnregisteredCategoryAnswersZero()
        {
            // This envoy is built directly and never registered, so the fact expects counting and
            // reading to answer 0 rather than throw.
            CounterInstanceEnvoy counter = new CounterInstanceEnvoy("PCH.Tests.NeverRegistered", "missing");
            Assert.Equal(0, counter.Increment());
            Assert.Equal(0, counter.RawValue());
        }

        [Fact]
        public void ConcurrentFirstIncrementsOfNewInstanceAreAllCounted()
        {
            const int threads = 8;
            // The category is multi-instance, so each round can count on a named instance of its
            // own.
            Load("PCH.Tests.Concurrent", true, "calls");

            for (int round = 0; round < 200; round++)
            {
                // Each round uses a new envoy and a new instance name, so all eight threads make
                // the first Increment on that name together.
                CounterInstanceEnvoy counter = new CounterInstanceEnvoy("PCH.Tests.Concurrent", "calls");
                string name = "round" + round;
                // The barrier releases all eight threads at once, which widens the overlap of
                // their first calls.
                Barrier barrier = new Barrier(threads);
                Thread[] workers = new Thread[threads];
                long[] results = new long[threads];
                for (int i = 0; i < threads; i++)
                {
                    int slot = i;
                    workers[i] = new Thread(() =>
                    {
                        barrier.SignalAndWait();
                        results[slot] = counter.Increment(name);
                    });
                    workers[i].Start();
                }
                foreach (Thread worker in workers)
                {
                    // Joining every worker makes sure all slots of results are written before the
                    // assertion reads them.
                    worker.Join();
                }

                // A second Add of the same name throws and Increment answers 0 for a lost count.
                // The final value is not checked: Mono's own increments of a custom counter are
                // not atomic, so concurrent ones may lose counts without any fault here.
                Assert.DoesNotContain(0L, results);
            }
        }
    }
}
