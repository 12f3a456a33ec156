/*
 * Integration tests of HttpRequest against a local HttpListener server. Serve answers fixed paths
 * with an HTML page holding a form, JSON, an RSS feed, gzip-encoded text, a delayed reply, a large
 * body and an echo of method, Host, User-Agent and body, and 404 for anything else. Each test
 * starts a TestServer and a TestEngine, runs tasks that create requests, and records what the
 * Successful, Failed and Finally callbacks see in concurrent collections, since callbacks run on
 * engine threads. Later tests cover quota failures, timing fields, access paths drawn from an
 * unreliable pool and the reliability tiers of AccessPathManager.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using CrawlerLib.Engine.Workflow;
using CrawlerLib.Engine.Workflow.Http;
using Xunit;

namespace CrawlerLib.Engine.Tests
{
    public class HttpRequestTests
    {
        /// <summary>
        /// The page holds a comment, elements with class hidden, a table and a form; the
        /// text-extraction and form-posting tests depend on this exact markup.
        /// </summary>
        private static readonly string Page = "<html><head><title>Crawl me</title><style>.hidden{display:none}</style></head><body>"
            + "<h1>Head</h1><!-- note --><p class=\"hidden\">secret</p><p class=\"note hidden\">also secret</p><table><tr><td>a</td><td>b</td></tr></table>"
            + "<form action=\"/submit\" method=\"post\"><input name=\"q\" value=\"crawl engine\"><select name=\"lang\"><option value=\"de\">de</option><option value=\"en\" selected>en</option></select><input type=\"submit\" value=\"Go\"></form>"
            + "</body></html>";

        private static void Serve(HttpListenerContext context)
        {
            switch (context.Request.Url.AbsolutePath)
            {
                case "/page":
                    TestServer.Reply(context, "text/html; charset=utf-8", Page);
                    break;
                case "/json":
                    TestServer.Reply(context, "application/json", "{\"name\":\"crawler\",\"pages\":3}");
                    break;
                case "/feed":
                    TestServer.Reply(context, "application/rss+xml", "<?xml version=\"1.0\"?><rss version=\"2.0\"><channel><title>News</title><link>http://127.0.0.1/</link><description>d</description><item><title>First</title></item></channel></rss>");
                    break;
                case "/gzip":
                    // The GZipStream must be disposed before ToArray so its final block is
                    // written; ToArray still works on the MemoryStream it closes.
                    var compressed = new MemoryStream();
                    using (var gzip = new GZipStream(compressed, CompressionMode.Compress))
                    {
                        var text = Encoding.UTF8.GetBytes("packed text");
                        gzip.Write(text, 0, text.Length);
                    }
                    // Written by hand, not through TestServer.Reply, so the Content-Encoding
                    // header can be set; the client is expected to inflate the body.
                    context.Response.AddHeader("Content-Encoding", "gzip");
                    context.Response.ContentType = "text/plain; charset=utf-8";
                    var bytes = compressed.ToArray();
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    break;
                case "/slow":
                    // Longer than the 500 ms response timeout used in the quota test.
                    Thread.Sleep(5000);
                    TestServer.Reply(context, "text/plain", "late");
                    break;
                case "/large":
                    // 200000 characters, far above the 1000-byte MaxDownloadSize in the quota
                    // test.
                    TestServer.Reply(context, "text/plain", new string('x', 200000));
                    break;
                case "/echo":
                    var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    // Fields are joined by single spaces, so an empty User-Agent leaves two spaces
                    // before the body.
                    TestServer.Reply(context, "text/plain", context.Request.HttpMethod + " " + context.Request.Headers["Host"] + " " + context.Request.UserAgent + " " + body);
                    break;
                default:
                    // Any other path, such as /nothing, gets a 404.
                    TestServer.Reply(context, "text/plain", "missing", 404);
                    break;
            }
        }

        [Fact]
        public void AGetRunsItsHandlersAndA404CountsAsFailure()
        {
            var log = new ConcurrentQueue<string>();
            using (var server = new TestServer(Serve))
            using (var test = new TestEngine())
            {
                var results = test.Run(
                    async task =>
                    {
                        // Awaiting the request resumes the task with the finished request, so the
                        // resumed line can read its 200 status.
                        var request = await new HttpRequest(new HttpRequestConfig { Url = new Uri(server.Url, "page"), Successful = r => log.Enqueue("successful"), Finally = r => log.Enqueue("finally") });
                        log.Enqueue("resumed " + request.ProcessingInfo.StatusCode);
                    },
                    task => new HttpRequest(new HttpRequestConfig { Url = new Uri(server.Url, "nothing"), Failed = r => log.Enqueue("failed " + r.ProcessingInfo.StatusCode) }));

                // Lines are sorted because the two tasks run concurrently; the 404 goes to Failed,
                // and no Successful or Finally handler was set for it.
                Assert.Equal(new[] { "failed 404", "finally", "resumed 200", "successful" }, log.OrderBy(l => l));
                // Ordered by ExternalId: the page task succeeds, and the 404 task is expected to
                // fail as a whole.
                Assert.Equal(new[] { true, false }, results.OrderBy(r => r.ExternalId).Select(r => r.Success));
            }
        }

        [Fact]
        public void ResponsesAreParsedAsHtmlJsonFeedAndGzipText()
        {
            var seen = new ConcurrentDictionary<string, string>();
            using (var server = new TestServer(Serve))
            using (var test = new TestEngine())
            {
                test.Run(task =>
                {
                    var page = new HttpRequest(new HttpRequestConfig { Url = new Uri(server.Url, "page"), Successful = r =>
                    {
                        // Set before Html is first read, and the check below expects the parsed
                        // document to have no comment node.
                        r.HtmlOptions = new HtmlDocumentOptions { RemoveComments = true };
                        seen["title"] = r.Html.DocumentNode.SelectSingleNode("//title").InnerText;
                        seen["text"] = r.HtmlText;
                        seen["comment"] = (r.Html.DocumentNode.SelectSingleNode("//comment()") == null).ToString();
                    } });
                    new HttpRequest(new HttpRequestConfig { Url = new Uri(server.Url, "json"), Successful = r => seen["json"] = (string)r.Json["name"] + r.Json["pages"] });
                    new HttpRequest(new HttpRequestConfig { Url = new Uri(server.Url, "feed"), Successful = r => seen["feed"] = r.Feed.Title.Text + "/" + r.Feed.Items.Single().Title.Text });
                    new HttpRequest(new HttpRequestConfig { Url = new Uri(server.Url, "gzip"), Successful = r => seen["gzip"] = r.Content });
                });

                Assert.Equal("Crawl me", seen["title"]);
                // Only the heading, the table cells and the option labels remain; title, style,
                // comment, both hidden paragraphs and the submit button add nothing.
                Assert.Equal("Head\na\tb\t\n\nde\ten\t\n\n", seen["text"]);
                Assert.Equal("True", seen["comment"]);
                Assert.Equal("crawler3", seen["json"]);
                Assert.Equal("News/First", seen["feed"]);
                Assert.Equal("packed text", seen["gzip"]);
            }
        }

        [Fact]
        public void AParsedFormIsPostedWithItsFields()
        {
            string echo = null;
            using (var server = new TestServer(Serve))
            using (var test = new TestEngine())
            {
                var results = test.Run(async task =>
                {
                    // The single-argument constructor takes just a URL; the awaited page exposes
                    // its one parsed form through Forms.
                    var page = await new HttpRequest(new Uri(server.Url, "page"));
                    var form = page.Forms.Single();
                    var post = await new HttpRequest(new HttpRequestConfig
                    {
                        Url = new Uri(server.Url, "echo"),
                        PostRequest = new HttpPostRequestData { ContentType = "application/x-www-form-urlencoded", Data = Encoding.ASCII.GetBytes(form.GetUrlEncodedFormData()) },
                    });
                    echo = post.Content;
                });

                Assert.Null(results.Single().FatalException);
                // No User-Agent was set on this request, hence the two spaces before the form
                // body.
                Assert.Equal("POST " + server.Url.Authority + "  q=crawl+engine&lang=en", echo);
            }
        }

        [Fact]
        public void QuotaLimitsFailTheRequestWithTheirException()
        {
            var failures = new ConcurrentDictionary<string, string>();
            // Keeps the type name of each failure by path; the dictionary copes with callbacks
            // arriving on different threads.
            Action<HttpRequest> record = r => failures[r.Url.AbsolutePath] = r.ProcessingInfo.Exception.ExceptionTypes[0];
            using (var server = new TestServer(Serve))
            using (var test = new TestEngine())
            {
                test.Run(task =>
                {
                    new HttpRequest(new HttpRequestConfig { Url = new Uri(server.Url, "slow"), Quota = new HttpRequestQuota { ResponseTimeoutMilliseconds = 500 }, Failed = record });
                    new HttpRequest(new HttpRequestConfig { Url = new Uri(server.Url, "large"), Quota = new HttpRequestQuota { MaxDownloadSize = 1000 }, Failed = record });
                    // The page is refused because the test server's Server header isn't expected
                    // to match the only allowed name.
                    new HttpRequest(new HttpRequestConfig { Url = new Uri(server.Url, "page"), Quota = new HttpRequestQuota { AllowedServers = new[] { "nginx" } }, Failed = record });
                });

                Assert.Equal("ResponseTimeoutException", failures["/slow"]);
                Assert.Equal("MaxDownloadSizeExceededException", failures["/large"]);
                Assert.Equal("NotAllowedServerHeaderException", failures["/page"]);
            }
        }

        [Fact]
        public void TimesAreSetAndTheHostHeaderKeepsThePort()
        {
            string echo = null;
            TimeSpan downloadTime = TimeSpan.Zero;
            DateTime start = DateTime.MinValue, end = DateTime.MinValue;
            // A generated User-Agent is sent as an explicit header; it must fit the pattern below
            // and come back unchanged in the echo.
            var userAgent = RandomUserAgentGenerator.Generate();
            using (var server = new TestServer(Serve))
            using (var test = new TestEngine())
            {
                var results = test.Run(task => new HttpRequest(new HttpRequestConfig
                {
                    Url = new Uri(server.Url, "echo"),
                    Headers = new[] { new System.Collections.Generic.KeyValuePair<string, string>("User-Agent", userAgent) }.ToList(),
                    Finally = r =>
                    {
                        echo = r.Content;
                        downloadTime = r.DownloadTime;
                        start = r.Response.RequestStart;
                        end = r.Response.RequestEnd;
                    },
                }));

                Assert.Matches(@"^Mozilla/\d\.0 \(compatible; .+\)$", userAgent);
                // A GET has an empty body, leaving a trailing space; Authority includes the port,
                // so the Host header must keep it.
                Assert.Equal("GET " + server.Url.Authority + " " + userAgent + " ", echo);
                Assert.True(downloadTime > TimeSpan.Zero);
                // The download time the callback saw must equal the one in the task's single
                // processing info.
                Assert.Equal(downloadTime, ((HttpRequestProcessingInfo)results.Single().ProcessingInfos.Single()).DownloadTime);
                Assert.True(start > DateTime.MinValue && end >= start, start + " " + end);
            }
        }

        [Fact]
        public void RequestsGoThroughUnreliableAccessPathsThatAreRequeuedWithTheirSuccess()
        {
            using (var server = new TestServer(Serve))
            using (var test = new TestEngine())
            {
                // Two proxy addresses on the loopback datacenter form the pool named "pool"; each
                // task dequeues one and marks it unsuccessful from Failed before it returns.
                var datacenter = new DatacenterAddress("127.0.0.1");
                test.Engine.AddUnreliableAccessPathAdresses(new AccessPathAdressBlock("pool", new AccessPathAddressBase[]
                {
                    new HttpProxyDatacenterAccessAddress(datacenter),
                    new HttpProxyDatacenterAccessAddress(datacenter),
                }));

                // Local function giving one task delegate per path, each using its own dequeued
                // access path.
                Action<TestTask> request(string path) => task =>
                {
                    var access = task.DequeueAccessPath<HttpProxyDatacenterAccessPath>("pool");
                    new HttpRequest(new HttpRequestConfig { Url = new Uri(server.Url, path), ProxyDatacenterAccess = access, Failed = r => access.Success = false });
                };
                var results = test.Run(request("page"), request("nothing"));

                var info = test.Engine.GetAccessPathManagerOperationsInfo("pool");
                Assert.Equal(new[] { true, false }, results.OrderBy(r => r.ExternalId).Select(r => r.Success));
                // One use succeeded and one failed, and no path is counted as new after use.
                Assert.Equal((1L, 1L, 0), (info.TotalUsesSuccess, info.TotalUsesFailed, info.NewUnreliableAccessPaths));
                // UnreliableAccessPathsInQueue counts paths per tier index: after the run, one
                // path sits in tier 20 and one in tier 22.
                Assert.Equal((1, 1), (info.UnreliableAccessPathsInQueue[20], info.UnreliableAccessPathsInQueue[22]));
            }
        }

        [Fact]
        public void AccessPathManagerMovesPathsBetweenReliabilityTiers()
        {
            var manager = new AccessPathManager();
            var path = new HttpProxyDatacenterAccessAddress(new DatacenterAddress("127.0.0.1")).CreateAccessPath();
            manager.EnqueueAccessPath(path, success: false);
            // Index of the lowest tier holding any path, which with a single path is that path's
            // tier.
            Func<int> tier = () => Array.FindIndex(manager.GetOperationsInfo().UnreliableAccessPathsInQueue, count => count > 0);

            // A fresh path enqueued with success false still counts as new.
            Assert.Equal(1, manager.GetOperationsInfo().NewUnreliableAccessPaths);
            // 22 successes, 21 failures and one final success; with one path, every dequeue must
            // hand back the same instance.
            var outcomes = Enumerable.Repeat(true, 22).Concat(Enumerable.Repeat(false, 21)).Concat(new[] { true });
            var tiers = outcomes.Select(success =>
            {
                Assert.Same(path, manager.DequeueAccessPath());
                manager.EnqueueAccessPath(path, success);
                return tier();
            }).ToArray();

            // Successes climb from the new-path tier 20 to 0; a failure below tier 10 drops to
            // 10, then one tier each up to 29; a success from below 20 jumps back to 20.
            var expected = Enumerable.Range(0, 21).Select(i => 20 - i).Concat(new[] { 0 }).Concat(Enumerable.Range(10, 20)).Concat(new[] { 29, 20 });
            // Worked: the 22nd success stays at 0, the first failure goes from 0 to 10, and the
            // last failure stays at the 29 cap.
            Assert.Equal(expected, tiers);
            Assert.Same(path, manager.DequeueAccessPath());
            // The only path is out after the dequeue above, so an empty manager throws; it is
            // enqueued again afterwards.
            Assert.Throws<InvalidOperationException>(() => manager.DequeueAccessPath());
            manager.EnqueueAccessPath(path, true);

            // A path dropped while out of its manager is given back as failed when collected.
            var leaking = new AccessPathManager();
            // The dequeued path is dropped on a thread that ends without returning it, so no
            // reference survives and the collection below can reclaim it.
            var user = new Thread(() =>
            {
                leaking.EnqueueAccessPath(new HttpProxyDatacenterAccessAddress(new DatacenterAddress("127.0.0.1")).CreateAccessPath(), true);
                leaking.DequeueAccessPath();
            });
            user.Start();
            user.Join();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // The reclaimed path is expected back in tier 22, the same tier a failed path took in
            // the pool test.
            Assert.Equal(1, leaking.GetOperationsInfo().UnreliableAccessPathsInQueue[22]);
        }
    }
}
