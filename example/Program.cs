/*
 * Builds a crawl engine, queues one page request for the command-line URL, waits until the engine
 * is idle and prints what the task's HTTP callback stored. PageRequest makes the engine create a
 * PageTask, whose StartWork installs a PageResult before starting the HTTP request, so the
 * callback fills the object Main reads back. Exit codes are 1 for wrong arguments, 2 when the
 * engine can't be built and 3 when the task failed.
 */
using System;
using System.Linq;
using CrawlerLib.Engine;
using CrawlerLib.Engine.Workflow.Http;

namespace CrawlerLib.Example
{
    /// <summary>
    /// Crawls one page: one task holding one HttpRequest, then prints its status code and title.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono CrawlerLib.Example.exe URL");
                return 1;
            }

            CrawlerEngine engine;
            try
            {
                engine = new CrawlerEngine(new CrawlerEngineConfig());
            }
            catch (Exception e)
            {
                Console.Error.WriteLine((e.InnerException ?? e).Message);
                return 2;
            }

            engine.Start();
            engine.AddTask(new PageRequest { Url = new Uri(args[0]) });
            engine.WaitTillIdle();
            // Single throws unless exactly one finished result is present; after WaitTillIdle the
            // one queued task should be it.
            var result = (PageResult)engine.GetFinishedTaskResults().Single();
            engine.Stop();

            Console.WriteLine("Status: " + result.StatusCode);
            Console.WriteLine("Title: " + result.Title);
            return result.Success ? 0 : 3;
        }
    }

    public class PageRequest : TaskRequestBase
    {
        public Uri Url { get; set; }

        public override TaskBase CreateTask()
        {
            return new PageTask();
        }
    }

    public class PageResult : TaskResultBase
    {
        public int StatusCode { get; set; }

        public string Title { get; set; }
    }

    public class PageTask : TaskBase
    {
        public override void StartWork()
        {
            var result = new PageResult();
            // Assigned before the request starts, because the Finally callback captures this same
            // object and writes into it later.
            TaskResult = result;
            new HttpRequest(new HttpRequestConfig
            {
                Url = ((PageRequest)TaskRequest).Url,
                Finally = request =>
                {
                    result.StatusCode = (int)request.Response.StatusCode;
                    // The null-conditional steps leave Title null when there is no parsed HTML or
                    // no title element.
                    result.Title = request.Html?.DocumentNode.SelectSingleNode("//title")?.InnerText;
                },
            });
        }
    }
}
