using System;
using System.Collections.Concurrent;
using System.Linq;
using CrawlerLib.Engine.Workflow;
using Xunit;

namespace CrawlerLib.Engine.Tests
{
    public class WorkflowTests
    {
        [Fact]
        public void WorkRunsItsHandlersAndResumesTheAwaitWithItsResult()
        {
            // Handlers may run on engine threads, so the log is a concurrent queue.
            var log = new ConcurrentQueue<string>();
            using (var test = new TestEngine())
            {
                var results = test.Run(async task =>
                {
                    // Successful and Finally both run before the await resumes, as the asserted
                    // order shows.
                    var plain = new Work(() => { }, new WorkConfig { Successful = w => log.Enqueue("successful"), Finally = w => log.Enqueue("finally") });
                    await plain;
                    log.Enqueue("after work");
                    var typed = new Work<int>(() => 6 * 7);
                    // Awaiting a Work<int> yields the work itself, whose Result holds 42.
                    log.Enqueue("result " + (await typed).Result);
                });

                Assert.True(results.Single().Success);
                Assert.Equal(new[] { "successful", "finally", "after work", "result 42" }, log);
            }
        }

        [Fact]
        public void AThrowingWorkReachesFailedAndFinallyAndFailsTheTask()
        {
            var log = new ConcurrentQueue<string>();
            using (var test = new TestEngine())
            {
                var results = test.Run(async task =>
                {
                    // AwaitProcessing All lets the await resume after failure.
                    var work = new Work<int>(() => throw new InvalidOperationException("boom"), new WorkConfig<int>
                    {
                        AwaitProcessing = AwaitProcessingEnum.All,
                        Failed = w => log.Enqueue("failed " + w.ProcessingInfo.Exception.ExceptionMessages[0]),
                        Finally = w => log.Enqueue("finally"),
                    });
                    await work;
                    log.Enqueue("resumed");
                });

                // A failed child fails the task without counting as a fatal exception.
                Assert.False(results.Single().Success);
                Assert.Null(results.Single().FatalException);
                Assert.Equal(new[] { "failed boom", "finally", "resumed" }, log);
            }
        }

        [Fact]
        public void WorkAbortedBeforeItStartsDoesNotRun()
        {
            var ran = new ConcurrentQueue<string>();
            using (var test = new TestEngine())
            {
                var results = test.Run(task =>
                {
                    ((IProcessableWorkflowChild)new Work(() => ran.Enqueue("action"))).Abort();
                    ((IProcessableWorkflowChild)new Work<int>(() => { ran.Enqueue("function"); return 1; })).Abort();
                });

                Assert.Empty(ran);
                Assert.False(results.Single().Success);
            }
        }

        [Fact]
        public void ADelayRunsItsActionAfterItsTime()
        {
            using (var test = new TestEngine())
            {
                TimeSpan elapsed = TimeSpan.Zero;
                var start = DateTime.UtcNow;
                // The delay is not awaited; Run still waits because the engine is not idle until
                // it fires. 190 ms leaves room for clock resolution.
                test.Run(task => new Delay(200, delay => elapsed = DateTime.UtcNow - start));

                Assert.True(elapsed >= TimeSpan.FromMilliseconds(190), elapsed.ToString());
            }
        }

        [Fact]
        public void AGroupRunsItsChildrenThenItsHandlersAndAwaitFollowsAwaitProcessing()
        {
            var log = new ConcurrentQueue<string>();
            using (var test = new TestEngine())
            {
                var results = test.Run(
                    async task =>
                    {
                        // Both children log "child 1", so the sorted log holds it twice.
                        await new Group(g => { new Work(() => log.Enqueue("child 1")); new Work(() => log.Enqueue("child 1")); });
                        log.Enqueue("1 resumed");
                    },
                    async task =>
                    {
                        // AwaitProcessing Failed resumes the await after Failed and Finally have
                        // run.
                        await new Group(new GroupConfig
                        {
                            StartWork = g => new Work(() => throw new InvalidOperationException()),
                            AwaitProcessing = AwaitProcessingEnum.Failed,
                            Failed = g => log.Enqueue("2 failed"),
                            Finally = g => log.Enqueue("2 finally"),
                        });
                        log.Enqueue("2 resumed");
                    },
                    async task =>
                    {
                        // With the default AwaitProcessing the await never resumes after a failing
                        // child, so "3 resumed" is absent.
                        await new Group(g => new Work(() => throw new InvalidOperationException()));
                        log.Enqueue("3 resumed");
                    });

                // The three tasks interleave, so only the sorted log is compared.
                Assert.Equal(new[] { "1 resumed", "2 failed", "2 finally", "2 resumed", "child 1", "child 1" }, log.OrderBy(l => l));
                Assert.Equal(new[] { true, false, false }, results.OrderBy(r => r.ExternalId).Select(r => r.Success));
                // Entry 0 is the group; both works after it have it as parent.
                var groupChildren = results.Single(r => (int)r.ExternalId == 0).ProcessingInfos.Skip(1);
                Assert.All(groupChildren, info => Assert.Equal(0, info.ParentIndex));
            }
        }

        [Fact]
        public void RetryStartsAgainUntilAFailingWorkSucceeds()
        {
            var attempts = 0;
            var resumed = false;
            using (var test = new TestEngine())
            {
                var results = test.Run(async task =>
                {
                    // Each start captures its own attempt number: attempts 1 and 2 throw, 3
                    // succeeds, giving RetryCount 2.
                    var retry = await new Retry(5, r => { var attempt = ++attempts; new Work(() => { if (attempt < 3) throw new InvalidOperationException(); }); });
                    resumed = retry.ProcessingInfo.RetryCount == 2;
                });

                Assert.Equal(3, attempts);
                Assert.True(resumed);
                Assert.True(results.Single().Success);
            }
        }

        [Fact]
        public void RetryOfAFailingGroupAttachesTheNewAttemptToTheRetry()
        {
            var attempts = 0;
            var log = new ConcurrentQueue<string>();
            using (var test = new TestEngine())
            {
                var results = test.Run(async task =>
                {
                    // MaxRetryCount 1 allows two starts; both groups fail, Failed runs once and
                    // the await still resumes.
                    var retry = new Retry(new RetryConfig
                    {
                        MaxRetryCount = 1,
                        AwaitProcessing = AwaitProcessingEnum.All,
                        StartWork = r => { ++attempts; new Group(g => new Work(() => throw new InvalidOperationException())); },
                        Failed = r => log.Enqueue("failed"),
                    });
                    await retry;
                    log.Enqueue("resumed");
                });

                var result = results.Single();
                Assert.Null(result.FatalException);
                Assert.Equal(2, attempts);
                Assert.Equal(new[] { "failed", "resumed" }, log);
                // Retry at -1; first group under it at 0, its work under 1; second group also
                // under 0, its work under 3.
                Assert.Equal(new[] { -1, 0, 1, 0, 3 }, result.ProcessingInfos.Select(info => info.ParentIndex));
            }
        }

        [Fact]
        public void TaskPropertiesAreReadFromAChildElement()
        {
            object fromIndexer = null, fromDynamic = null;
            using (var test = new TestEngine())
            {
                test.Run(task =>
                {
                    task["page"] = "start";
                    task.Properties.depth = 2;
                    // The group reads the values the task set, by indexer and through the dynamic
                    // bag.
                    new Group(g => { fromIndexer = g["page"]; fromDynamic = ((dynamic)g.Properties).depth; });
                });

                Assert.Equal("start", fromIndexer);
                Assert.Equal(2, fromDynamic);
            }
        }
    }
}
