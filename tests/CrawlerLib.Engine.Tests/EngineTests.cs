/*
 * Integration tests of the crawl engine through TestEngine: tasks built from delegates run Work
 * and Delay steps, and their results come back with request data, processing infos, completion
 * handlers and fatal exceptions. Two tests set engine config limits, MaxWorkingTasks and
 * MaxTasksPerMinute, and check that requests beyond them are held waiting and that Stop returns
 * the requests still open.
 */
using System;
using System.Linq;
using System.Threading;
using CrawlerLib.Engine.Workflow;
using Xunit;

namespace CrawlerLib.Engine.Tests
{
    public class EngineTests
    {
        [Fact]
        public void TwoTasksEachRunAWorkAndReturnTheirResults()
        {
            using (var test = new TestEngine())
            {
                var results = test.Run(task => new Work(() => { }), task => new Work(() => { }));

                // Results may finish in either order, so the ExternalIds 0 and 1 are sorted before
                // comparing.
                Assert.Equal(new object[] { 0, 1 }, results.Select(r => r.ExternalId).OrderBy(id => id).ToArray());
                Assert.All(results, r => Assert.True(r.Success));
            }
        }

        [Fact]
        public void AResultCarriesTheRequestDataAndTheProcessingInfosAndTheCompletedHandlerRuns()
        {
            using (var test = new TestEngine())
            {
                var handled = 0;
                test.Engine.AddTask(new TestTaskRequest(task =>
                {
                    // Set before the steps are created; the test expects it to run exactly once
                    // when the task's work completes.
                    task.TaskCompletedWorkHandler = t => Interlocked.Increment(ref handled);
                    new Work(() => { });
                    new Delay(10);
                }) { Context = "context", ContextIndex = 3, ExternalId = "external" });
                test.WaitTillIdle();

                var result = test.Engine.GetFinishedTaskResults().Single();
                Assert.True(result.Success);
                Assert.Null(result.FatalException);
                Assert.Equal(("context", 3, (object)"external"), (result.Context, result.ContextIndex, result.ExternalId));
                // Processing infos are expected in the order the steps were created: the Work,
                // then the Delay.
                Assert.Collection(result.ProcessingInfos, info => Assert.IsType<WorkProcessingInfo>(info), info => Assert.IsType<DelayProcessingInfo>(info));
                Assert.All(result.ProcessingInfos, info => Assert.True(info.IsComplete && info.Success));
                Assert.Equal(1, handled);
                Assert.True(result.TaskEnd >= result.TaskStart);
                // A second call comes back empty, so fetching finished results removes them from
                // the engine.
                Assert.Empty(test.Engine.GetFinishedTaskResults());
            }
        }

        [Fact]
        public void AnExceptionInStartWorkOrInTheCompletedHandlerIsFatal()
        {
            using (var test = new TestEngine())
            {
                var results = test.Run(
                    task => throw new InvalidOperationException("start failed"),
                    task =>
                    {
                        task.TaskCompletedWorkHandler = t => throw new InvalidOperationException("handler failed");
                        new Work(() => { });
                    });

                // An exception from StartWork and one from the completed handler both fail the
                // task; messages are sorted because completion order varies.
                Assert.All(results, r => Assert.False(r.Success));
                Assert.Equal(new[] { "handler failed", "start failed" }, results.Select(r => r.FatalException.ExceptionMessages[0]).OrderBy(m => m).ToArray());
            }
        }

        [Fact]
        public void ConfigLimitsHoldTasksBackAndStopReturnsTheRequestsStillOpen()
        {
            var config = new CrawlerEngineConfig { MaxWorkingTasks = 1 };
            using (var test = new TestEngine(config))
            {
                // Each task waits 10 seconds, so with one working slot the second request stays
                // waiting for the whole test.
                var requests = Enumerable.Range(0, 2).Select(i => new TestTaskRequest(task => new Delay(10000))).ToArray();
                test.Engine.AddTasks(requests);
                // Gives the engine time to start the first task before its counts are read.
                Thread.Sleep(300);

                var info = test.Engine.GetOperationsInfo();
                Assert.Equal((1, 1), (info.WorkingTasks, info.WaitingTasks));
                Assert.False(test.Engine.IsIdle);
                // Stop returns both the working and the waiting request; ordering by TaskNumber
                // makes the comparison independent of order.
                Assert.Equal(requests.OrderBy(r => r.TaskNumber), test.Stop().OrderBy(r => r.TaskNumber));
            }
        }

        [Fact]
        public void MaxTasksPerMinuteHoldsTasksBeyondTheQuotaOfTheInterval()
        {
            var config = new CrawlerEngineConfig { MaxTasksPerMinute = 2 };
            using (var test = new TestEngine(config))
            {
                test.Engine.AddTasks(Enumerable.Range(0, 3).Select(i => new TestTaskRequest(task => new Work(() => { }))));
                // Three quick tasks against a quota of two per minute: two finish within 500 ms
                // and the third stays waiting until the quota allows it.
                Thread.Sleep(500);

                Assert.Equal(2, test.Engine.GetFinishedTaskResults().Length);
                Assert.Equal(1, test.Engine.GetOperationsInfo().WaitingTasks);
            }
        }
    }
}
