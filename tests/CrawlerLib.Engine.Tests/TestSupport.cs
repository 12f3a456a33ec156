using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CrawlerLib.Engine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrawlerLib.Engine.Tests
{
    /// <summary>
    /// Puts License's private static state to the unrestricted edition and locks it, so the
    /// engine can run in tests. Only the tests do this; the library has no such path.
    /// </summary>
    internal static class TestLicence
    {
        /// <summary>
        /// Every limit is raised to its maximum before the edition is locked.
        /// </summary>
        public static void Unrestricted()
        {
            Set("licenseType", License.LicenseTypeEnum.Unrestricted);
            Set("restrictionMaxEngineWorkerThreadCount", int.MaxValue);
            Set("restrictionMaxWorkingTasks", int.MaxValue);
            Set("restrictionMaxTasksPerMinute", int.MaxValue);
            Set("restrictionMaxTasksPerMinuteMaxCheckInterval", TimeSpan.MaxValue);
            Set("isLocked", true);
        }

        private static void Set(string field, object value)
        {
            // GetField returns null for a name that does not match, so a misspelt field name fails
            // here with a NullReferenceException.
            typeof(License).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
        }
    }

    public class TestTaskRequest : TaskRequestBase
    {
        public TestTaskRequest(Action<TestTask> startWork)
        {
            StartWorkAction = startWork;
        }

        public Action<TestTask> StartWorkAction { get; }

        public override TaskBase CreateTask()
        {
            return new TestTask();
        }
    }

    public class TestTask : TaskBase
    {
        public override void StartWork()
        {
            // The result is assigned before the action runs, so the action can already see it.
            TaskResult = new TestTaskResult();
            ((TestTaskRequest)TaskRequest).StartWorkAction(this);
        }
    }

    public class TestTaskResult : TaskResultBase
    {
    }

    /// <summary>
    /// An engine behind the test licence, started at once and stopped on dispose.
    /// </summary>
    internal sealed class TestEngine : IDisposable
    {
        public TestEngine(CrawlerEngineConfig config = null)
        {
            TestLicence.Unrestricted();
            Engine = new CrawlerEngine(config ?? new CrawlerEngineConfig());
            Engine.Start();
        }

        public CrawlerEngine Engine { get; }

        public TestTaskResult[] Run(params Action<TestTask>[] tasks)
        {
            for (var index = 0; index < tasks.Length; index++)
            {
                // ExternalId is the action's index, so tests can match each result to its action
                // without relying on result order.
                Engine.AddTask(new TestTaskRequest(tasks[index]) { ExternalId = index });
            }
            WaitTillIdle();
            return Array.ConvertAll(Engine.GetFinishedTaskResults(), result => (TestTaskResult)result);
        }

        public void WaitTillIdle()
        {
            // The wait runs on a pool thread so a hung engine fails the test after 20 seconds
            // instead of blocking the run.
            Assert.True(Task.Run(() => Engine.WaitTillIdle()).Wait(TimeSpan.FromSeconds(20)), "engine did not become idle");
        }

        public TaskRequestBase[] Stop()
        {
            // Set before stopping so Dispose does not stop the engine a second time.
            stopped = true;
            return Engine.Stop();
        }

        public void Dispose()
        {
            if (!stopped)
            {
                Engine.Stop();
            }
            Engine.Dispose();
        }

        private bool stopped;
    }

    /// <summary>
    /// An HTTP server on 127.0.0.1 at a free port; each request is handled on the thread pool.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public TestServer(Action<HttpListenerContext> handle)
        {
            // Binding port 0 lets the operating system pick a free port; the probe is released so
            // HttpListener can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = new Uri("http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/");
            probe.Stop();
            // AbsoluteUri ends in "/", which HttpListener requires of a prefix.
            listener.Prefixes.Add(Url.AbsoluteUri);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        // GetContext throws once Dispose closes the listener, which ends this
                        // loop.
                        return;
                    }
                    // Each request runs on the pool so a slow handler does not hold up the next
                    // accept.
                    ThreadPool.QueueUserWorkItem(state =>
                    {
                        try
                        {
                            handle(context);
                            // Reply only writes the body; closing here sends the response.
                            // Exceptions are swallowed so a failing handler cannot end the process
                            // from a pool thread.
                            context.Response.Close();
                        }
                        catch (Exception)
                        {
                        }
                    });
                }
            }) { IsBackground = true }.Start();
        }

        public Uri Url { get; }

        public static void Reply(HttpListenerContext context, string contentType, string body, int status = 200)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
