/*
 * Unit tests for operation-cost collections and small timing helpers: charging a budget,
 * arithmetic and Min/Max between collections, slicing elapsed time, a bounded queue of longest
 * durations, and a value cached for a lifetime in milliseconds. Costs builds collections of named
 * units and Show renders one sorted by name, so the expected strings don't depend on internal
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrawlerLib.Engine.OperationCost;
using Xunit;

namespace CrawlerLib.Engine.Tests
{
    public class CostTests
    {
        /// <summary>
        /// A negative b, the default, leaves out the "b" entry and gives a one-entry collection.
        /// </summary>
        private static OperationCostCollection Costs(long a, long b = -1)
        {
            var costs = new OperationCostCollection(new[] { new OperationCostUnits("a", a) });
            if (b >= 0)
            {
                costs.Add(new OperationCostUnits("b", b));
            }
            return costs;
        }

        private static string Show(OperationCostCollection costs)
        {
            return string.Join(",", costs.OrderBy(cost => cost.Name).Select(cost => cost.Name + ((OperationCostUnits)cost).Units));
        }

        [Fact]
        public void ChargingIsAllOrNothing()
        {
            var budget = Costs(5, 1);

            // Charging a3,b2 against a5,b1 fails because b would go below zero; with the throwing
            // Remove, this must leave the budget at a5,b1.
            Assert.False(budget.TryCharge(Costs(3, 2)));
            Assert.Throws<KeyNotFoundException>(() => budget.Remove(new IOperationCost[] { new OperationCostUnits("a", 1), new OperationCostUnits("c", 1) }));
            Assert.Equal("a5,b1", Show(budget));
            Assert.False(budget.TryCharge(new[] { new OperationCostUnits("c", 1) }));
            // An unknown name fails a plain charge but passes with chargeOnlyAvailable, and the
            // budget stays a5,b1 until a3,b1 leaves a2,b0.
            Assert.True(budget.TryCharge(new[] { new OperationCostUnits("c", 1) }, chargeOnlyAvailable: true));
            Assert.True(budget.TryCharge(Costs(3, 1)));
            Assert.Equal("a2,b0", Show(budget));
        }

        [Fact]
        public void ArithmeticWorksOnCopiesAndMinMaxOnlyTouchExistingKeys()
        {
            var left = Costs(6, 2);
            var right = Costs(2);

            Assert.Equal("a8,b2", Show(left + right));
            Assert.Equal("a4,b2", Show(left - right));
            Assert.Equal("a12,b4", Show(left * 2));
            Assert.Equal("a3,b1", Show(left / 2));
            Assert.Equal("a6,b2", Show(left));
            // Worked: a2,b2 minus a6,b2 is a-4,b0, doubled a-8,b0; results may go negative.
            Assert.Equal("a-8,b0", Show((Costs(2, 2) - left) * 2));

            var bounded = Costs(6);
            // Min and Max change only entries already present, so b1 in the argument is not added.
            bounded.Min(Costs(3, 1));
            Assert.Equal("a3", Show(bounded));
            bounded.Max(Costs(9));
            Assert.Equal("a9", Show(bounded));
        }

        [Fact]
        public void ElapsedTimeSlicerCarriesTheRemainder()
        {
            var slicer = new ElapsedTimeSlicer();
            var slice = TimeSpan.FromMilliseconds(500);

            // 1200 ms gives two 500 ms slices and carries 200; 200+400 = 600 gives one and carries
            // 100; 100+300 = 400 gives none.
            Assert.Equal(2, slicer.NextSlices(slice, TimeSpan.FromMilliseconds(1200)));
            Assert.Equal(1, slicer.NextSlices(slice, TimeSpan.FromMilliseconds(400)));
            Assert.Equal(0, slicer.NextSlices(slice, TimeSpan.FromMilliseconds(300)));
        }

        [Fact]
        public void LongestDurationQueueKeepsTheLongestItems()
        {
            var queue = new LongestDurationQueue<string>(2);
            queue.Enqueue(TimeSpan.FromSeconds(1), "one");
            queue.Enqueue(TimeSpan.FromSeconds(3), "three");
            queue.Enqueue(TimeSpan.FromSeconds(2), "two");

            // With capacity two holding three and two, a 1 s item is refused; an equal 2 s item is
            // accepted and displaces the older "two".
            Assert.False(queue.Enqueue(TimeSpan.FromSeconds(1), "short"));
            Assert.True(queue.Enqueue(TimeSpan.FromSeconds(2), "two again"));
            Assert.Equal(new[] { "three", "two again" }, queue.Select(kvp => kvp.Value));
            Assert.Equal(2, queue.Reset().Count);
            Assert.Empty(queue.ToList());
        }

        [Fact]
        public void CachedValueAsksAgainOnlyAfterItsLifetime()
        {
            var cached = new CachedValue<int>(200);
            var asked = 0;

            // The factory runs on the first Get and again only after 200 ms have passed, so the
            // counter reads 1, 1, then 2.
            Assert.Equal(1, cached.Get(() => ++asked));
            Assert.Equal(1, cached.Get(() => ++asked));
            System.Threading.Thread.Sleep(300);
            Assert.Equal(2, cached.Get(() => ++asked));
        }
    }
}
