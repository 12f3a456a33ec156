/*
 * Tests of limiters and expenses in the engine: QuotaLimiter caps running items per cluster,
 * starts per interval and operation-cost throughput, Expense books costs into task results by
 * outcome, and nested Limits refuse reservations beyond a maximum. Helpers build unit collections,
 * read units back and read a limiter's private clusters field to check that idle clusters are
 * dropped. SlowCluster and SlowLimiter slow down Enter to check that a limit entered and started
 * at once is released only once. The last test covers Calculate variants resumed by await.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CrawlerLib.Engine.Limiter;
using CrawlerLib.Engine.OperationCost;
using CrawlerLib.Engine.Workflow;
using Xunit;

namespace CrawlerLib.Engine.Tests
{
    public class LimiterTests
    {
        private static OperationCostCollection Units(long units)
        {
            return new OperationCostCollection(new[] { new OperationCostUnits(units) });
        }

        private static long UnitsOf(OperationCostCollection costs)
        {
            // Missing units count as zero, so a result with no booked cost reads 0.
            return costs.Contains<OperationCostUnits>() ? costs.Get<OperationCostUnits>().Units : 0;
        }

        /// <summary>
        /// The clusters a limiter still holds; an idle limiter drops them at its next check.
        /// </summary>
        private static int ClusterCount<TCluster>(LimiterBase<TCluster> limiter) where TCluster : ILimiterCluster
        {
            // Reads the non-public clusters field by reflection and counts it through the
            // non-generic ICollection.
            return ((ICollection)typeof(LimiterBase<TCluster>).GetField("clusters", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(limiter)).Count;
        }

        private static Work Running(ConcurrentDictionary<string, int> running, ConcurrentDictionary<string, int> peak, string cluster)
        {
            // LongRunning asks for a dedicated thread, so sleeping items don't hold pool threads
            // the engine needs.
            return new Work(() =>
            {
                // Counts items running in this cluster at once and raises its peak; the 200 ms
                // sleep keeps items overlapping long enough for the cap to matter.
                var now = running.AddOrUpdate(cluster, 1, (key, count) => count + 1);
                peak.AddOrUpdate(cluster, now, (key, count) => Math.Max(count, now));
                Thread.Sleep(200);
                running.AddOrUpdate(cluster, 0, (key, count) => count - 1);
            }, TaskCreationOptions.LongRunning);
        }

        [Fact]
        public void ALimitHoldsItemsBackBeyondMaxRunningLimitedPerCluster()
        {
            var running = new ConcurrentDictionary<string, int>();
            var peak = new ConcurrentDictionary<string, int>();
            using (var test = new TestEngine())
            {
                var limiter = new QuotaLimiter(new QuotaLimiterConfig { Name = "two", MaxRunningLimited = 2 });
                test.Engine.AddLimiter(limiter);
                Assert.Same(limiter, test.Engine.GetLimiter("two"));
                Assert.Equal(new[] { "two" }, test.Engine.GetLimiters().Select(kvp => kvp.Key));
                // An unknown name throws rather than returning null.
                Assert.Throws<KeyNotFoundException>(() => test.Engine.GetLimiter("none"));

                var results = test.Run(Enumerable.Range(0, 8).Select(i => (Action<TestTask>)(task =>
                {
                    // Even indexes go to cluster a and odd to b, four items each, and each peak
                    // must reach exactly two.
                    var cluster = i % 2 == 0 ? "a" : "b";
                    new Limit("two", cluster, limited => Running(running, peak, cluster));
                })).ToArray());

                Assert.All(results, r => Assert.True(r.Success));
                Assert.Equal(2, peak["a"]);
                Assert.Equal(2, peak["b"]);
            }
        }

        [Fact]
        public void TheEnginesPeriodicCheckStartsItemsHeldByThroughput()
        {
            var starts = new ConcurrentQueue<DateTime>();
            using (var test = new TestEngine())
            {
                test.Engine.AddLimiters(new ILimiter[]
                {
                    new QuotaLimiter(new QuotaLimiterConfig { Name = "paced", LimitedThroughput = 1, LimitedThroughputInterval = TimeSpan.FromMilliseconds(300), LimitedThroughputWorkingMax = 1 }),
                    new QuotaLimiter(new QuotaLimiterConfig { Name = "every check", LimitedThroughput = 1, LimitedThroughputWorkingMax = 1 }),
                });

                var results = test.Run(Enumerable.Range(0, 6).Select(i => (Action<TestTask>)(task =>
                    new Limit(i < 3 ? "paced" : "every check", limited => { if (i < 3) starts.Enqueue(DateTime.UtcNow); }))).ToArray());

                Assert.All(results, r => Assert.True(r.Success));
                var ordered = starts.OrderBy(t => t).ToArray();
                Assert.True(ordered[2] - ordered[0] >= TimeSpan.FromMilliseconds(550), (ordered[2] - ordered[0]).ToString());
            }
        }

        [Fact]
        public void CostThroughputLeavesTheConfiguredCapsUnchanged()
        {
            var config = new QuotaLimiterConfig
            {
                Name = "costs",
                OperationCostThroughput = Units(4),
                OperationCostThroughputInterval = TimeSpan.FromMilliseconds(50),
                OperationCostThroughputIdleMax = Units(4),
                OperationCostThroughputWorkingMax = Units(4),
            };
            using (var test = new TestEngine())
            {
                test.Engine.AddLimiter(new QuotaLimiter(config));

                // Six items each reserve one unit against four per 50 ms, and each keeps its unit
                // through a 200 ms delay.
                var results = test.Run(Enumerable.Range(0, 6).Select(i => (Action<TestTask>)(task => new Limit("costs", Units(1), limited => new Delay(200)))).ToArray());

                Assert.All(results, r => Assert.True(r.Success));
                // The limiter must leave the caps in its config as given: both still read 4 units.
                Assert.Equal((4L, 4L), (UnitsOf(config.OperationCostThroughputIdleMax), UnitsOf(config.OperationCostThroughputWorkingMax)));
            }
        }

        [Fact]
        public void ExpensesBookTheirCostsIntoTheTaskResultByOutcome()
        {
            Action<Expense> fail = expense => new Work(() => throw new InvalidOperationException());
            using (var test = new TestEngine())
            {
                var results = test.Run(
                    task => new Expense(Units(3), expense => { }),
                    task => new Expense(Units(5), fail),
                    task => new Expense(Units(7), BookCostsEnum.All, fail),
                    task => new Expense(new OperationCostCollection(), outer => new Expense(Units(11), inner => { })),
                    task => new Expense(new ExpenseConfig { AggregateCosts = AggregateCostsEnum.None, StartWork = outer => new Expense(Units(13), inner => { }) }));

                // Worked by ExternalId: success books 3; a failure books 0 by default but 7 with
                // BookCostsEnum.All; an inner 11 adds to an empty outer one, but not with
                // AggregateCosts None.
                Assert.Equal(new long[] { 3, 0, 7, 11, 0 }, results.OrderBy(r => r.ExternalId).Select(r => UnitsOf(r.OperationCosts)));
            }
        }

        [Fact]
        public void AReservationBeyondALimitsMaximumIsRefusedAlsoFromANestedLimit()
        {
            var log = new ConcurrentQueue<string>();
            Action<long> expense = units => new Expense(new ExpenseConfig
            {
                OperationCosts = Units(units),
                StartWork = e => log.Enqueue("started " + units),
                ReserveCostsFailed = e => log.Enqueue("refused " + units),
            });
            using (var test = new TestEngine())
            {
                test.Engine.AddLimiters(new ILimiter[]
                {
                    new QuotaLimiter(new QuotaLimiterConfig { Name = "outer", MaxRunningLimited = 1 }),
                    new QuotaLimiter(new QuotaLimiterConfig { Name = "inner" }),
                });

                var results = test.Run(
                    task => new Limit("inner", Units(5), limited => expense(8)),
                    task => new Limit("outer", Units(5), outer => new Limit("inner", Units(10), limited => { expense(8); expense(4); })));
                // A second run shows the outer limit, which admits one running item, was released
                // and takes a new one.
                var after = test.Run(task => new Limit("outer", Units(5), limited => expense(4)));

                Assert.All(results.Concat(after), r => Assert.Null(r.FatalException));
                Assert.Equal(new[] { "refused 8", "refused 8", "started 4", "started 4" }, log.OrderBy(l => l));
                // Refused expenses book nothing, so the results hold 0, 4 and 4 units.
                Assert.Equal(new long[] { 0, 4, 4 }, results.OrderBy(r => r.ExternalId).Concat(after).Select(r => UnitsOf(r.OperationCosts)));
            }
        }

        [Fact]
        public void LimiterCountsAreBackAtZeroAfterManyTasksEnterFreshClusters()
        {
            using (var test = new TestEngine())
            {
                var limiter = new QuotaLimiter(new QuotaLimiterConfig { Name = "rate", MaxRunningLimited = 1 });
                test.Engine.AddLimiter(limiter);

                var results = test.Run(Enumerable.Range(0, 2000).Select(i => (Action<TestTask>)(task =>
                    new Limit("rate", "cluster " + i, limited => new Work(() => { })))).ToArray());
                // Gives the engine's periodic check time to drop the idle clusters before they are
                // counted.
                Thread.Sleep(200);

                Assert.Equal(2000, results.Length);
                Assert.All(results, r => Assert.Null(r.FatalException));
                // 2000 distinct clusters were created, yet none may remain once their limits have
                // finished.
                Assert.Equal(0, ClusterCount(limiter));
            }
        }

        /// <summary>
        /// Widens the windows around a cluster's Enter: before it, where the periodic check could
        /// drop the new cluster, and after it, while the entered Limit already runs on a worker.
        /// </summary>
        private class SlowCluster : LimiterClusterBase
        {
            /// <summary>
            /// Static count of Abort calls, reset at the start of the test that reads it.
            /// </summary>
            public static int Aborts;

            public SlowCluster(ILimiter limiter, Limit limit) : base(limiter, limit)
            {
            }

            /// <summary>
            /// Starts are always allowed and no throughput limits are calculated, so only the
            /// timing of Enter matters.
            /// </summary>
            public override bool CanLimitedStart(Limit limit) => true;

            protected override void CalculateThroughputLimits(DateTime utcNow)
            {
            }

            public override void Enter(Limit limit, OperationCostCollection reserveCosts)
            {
                Thread.Sleep(100);
                base.Enter(limit, reserveCosts);
                Thread.Sleep(100);
            }

            public override void Abort(Limit limit, OperationCostCollection freeUnusedCosts)
            {
                Interlocked.Increment(ref Aborts);
                base.Abort(limit, freeUnusedCosts);
            }
        }

        private class SlowLimiter : LimiterBase<SlowCluster>
        {
            public SlowLimiter() : base(new QuotaLimiterConfig { Name = "slow" })
            {
            }
        }

        [Fact]
        public void ALimitEnteredAndRunAtOnceIsReleasedOnceAndItsNewClusterIsKept()
        {
            SlowCluster.Aborts = 0;
            using (var test = new TestEngine())
            {
                var limiter = new SlowLimiter();
                test.Engine.AddLimiter(limiter);

                // The limited work sleeps 300 ms, overlapping the sleeps around Enter; the 100 ms
                // afterwards lets the periodic check drop the cluster.
                var results = test.Run(task => new Limit(limiter, limited => Thread.Sleep(300)));
                Thread.Sleep(100);

                Assert.Null(results.Single().FatalException);
                // No Abort may happen, and the cluster must be gone, showing the limit was
                // released and its cluster dropped afterwards.
                Assert.Equal(0, SlowCluster.Aborts);
                Assert.Equal(0, ClusterCount(limiter));
            }
        }

        [Fact]
        public void CalculateVariantsResumeTheAwaitWithTheirResult()
        {
            var seen = new ConcurrentQueue<string>();
            using (var test = new TestEngine())
            {
                var results = test.Run(async task =>
                {
                    // Each await resumes with the Calculate object whose Result its work has set.
                    var single = await new Calculate<int>(calc => new Work(() => calc.Result = 7));
                    seen.Enqueue("single " + single.Result);
                    // SetItem at index 2 on a one-item list must leave index 1 null, shown as "-".
                    var list = await new Calculate<List<string>, string>(calc => { calc.Result = new List<string>(); calc.AddItem("a"); calc.SetItem(2, "c"); });
                    seen.Enqueue("list " + string.Join(",", list.Result.Select(item => item ?? "-")));
                    // Adding a key twice keeps the last value, k=2, without throwing.
                    var map = await new Calculate<Dictionary<string, int>, string, int>(calc => { calc.Result = new Dictionary<string, int>(); calc.AddItem("k", 1); calc.AddItem("k", 2); });
                    seen.Enqueue("map " + string.Join(",", map.Result.Select(kvp => kvp.Key + "=" + kvp.Value)));
                });

                Assert.True(results.Single().Success);
                // The lines must arrive in order, because each await finishes before the next
                // Calculate is created.
                Assert.Equal(new[] { "single 7", "list a,-,c", "map k=2" }, seen);
            }
        }
    }
}
