/*
 * Runs one asynchronous HTTP fetch as a workflow child. The constructor validates the config,
 * takes a reference on any proxy datacenter access and may swap the host. StartWork builds a
 * WebRequest, applies the proxy, headers and POST body, and queues an AsyncWebRequest on the
 * registered AsyncOperationProcessor. The processor reports back through four static callbacks,
 * which forward to instance handlers that fill the shared HttpResponse under disposeLock. After
 * finish or error the child registers itself with its task, and Process then decides success, runs
 * the Successful/Failed/Finally delegates and resumes any awaiter.
 */
namespace CrawlerLib.Engine.Workflow.Http
{
    using System;
    using System.Net;
    using System.Reflection;
    using CrawlerLib.Engine.OperationProcessor.Async;
    using CrawlerLib.Engine.OperationProcessor.Async.Web;

    [Obfuscation(Exclude = true)]
    public class HttpRequest : ProcessableWorkflowChildBase
    {
        /// <summary>
        /// The processor type is registered once, when this static field is initialized. StartWork
        /// uses the returned index to fetch that processor from the task's engine.
        /// </summary>
        private static readonly int workflowProcessorIndex = CrawlerEngine.RegisterOperationProcessor(typeof(AsyncOperationProcessor));

        /// <summary>
        /// Serializes the callbacks, Abort, Process and the disposal of Response. Each holder
        /// rechecks IsDisposed after taking the lock, so no work runs on a disposed instance.
        /// </summary>
        private readonly object disposeLock = new object();

        /// <summary>
        /// Set by the first GetAwaiter call. ProcessCompleteRequest resumes it only when
        /// Config.AwaitProcessing has the flag for the outcome.
        /// </summary>
        private WorkflowElementAwaiter<HttpRequest> awaiter;
        /// <summary>
        /// Set in StartWork and cleared by the finish and error handlers. While it is set, Abort
        /// can cancel it.
        /// </summary>
        private WebRequest webRequest;

        /// <summary>
        /// A non-null awaiter marks the request as awaited, so the second call throws. Each request
        /// therefore supports exactly one await.
        /// </summary>
        public WorkflowElementAwaiter<HttpRequest> GetAwaiter()
        {
            if (awaiter != null)
            {
                throw new InvalidOperationException("awaitable object has been awaited already. Don't await it multiple times");
            }

            awaiter = new WorkflowElementAwaiter<HttpRequest>();
            return awaiter;
        }

        /// <summary>
        /// The config's own constructor supplies the default quota and the status-code lists.
        /// </summary>
        public HttpRequest(Uri url, AwaitProcessingEnum awaitProcessing = AwaitProcessingEnum.Success)
            : this(new HttpRequestConfig { Url = url, AwaitProcessing = awaitProcessing })
        {
        }

        /// <summary>
        /// Passing a null quota fails the validation in the main constructor.
        /// </summary>
        public HttpRequest(Uri url, HttpRequestQuota quota, AwaitProcessingEnum awaitProcessing = AwaitProcessingEnum.Success)
            : this(new HttpRequestConfig { Url = url, Quota = quota, AwaitProcessing = awaitProcessing })
        {
        }

        public HttpRequest(HttpRequestConfig config)
        {
            // Created before the checks so that each ArgumentNullException thrown below is also
            // recorded in ProcessingInfo.
            ProcessingInfo = new HttpRequestProcessingInfo();

            Config = config;
            if (config == null)
            {
                ArgumentNullException e = new ArgumentNullException("config");
                ProcessingInfo.Exception = new ExceptionInfo(e);

                throw e;
            }

            // StartWork reads the timeouts, allowed servers and size limit from Quota without
            // checking it again.
            if (config.Quota == null)
            {
                ArgumentNullException e = new ArgumentNullException("config.Quota");
                ProcessingInfo.Exception = new ExceptionInfo(e);

                throw e;
            }

            if (config.Url == null)
            {
                ArgumentNullException e = new ArgumentNullException("config.Url");
                ProcessingInfo.Exception = new ExceptionInfo(e);

                throw e;
            }

            // Only Url gets the substituted host; Config.Url keeps the original. For example, a
            // config URL with host "site" and a datacenter host "dc" gives Url with host "dc",
            // while StartWork still sends "site" as the Host header.
            UriBuilder uriBuilder = new UriBuilder(Config.Url);

            if (Config.ProxyDatacenterAccess != null)
            {
                // Adds a reference to the access scope that OnDispose releases with EndReference.
                // Each constructed instance has to be disposed to keep the count balanced.
                Config.ProxyDatacenterAccess.BeginReference();

                if (Config.ProxyDatacenterAccess.AccessPath.Address.Datacenter != null)
                {
                    uriBuilder.Host = config.ProxyDatacenterAccess.AccessPath.Address.Datacenter.Host;
                }
            }

            Url = uriBuilder.Uri;

            // Exists from construction so the callbacks and the pass-through properties can use it
            // until disposal sets it to null.
            Response = new HttpResponse();
        }

        public HttpRequestConfig Config { get; private set; }

        /// <summary>
        /// This and the other pass-through properties read Response, which parses the body on first
        /// access and caches the result.
        /// </summary>
        public string Content
        {
            get { return Response.Content; }
        }

        /// <summary>
        /// Copied from the AsyncWebRequest in the finish or error handler, together with
        /// ResponseTime.
        /// </summary>
        public TimeSpan DownloadTime { get; internal set; }

        public System.ServiceModel.Syndication.SyndicationFeed Feed
        {
            get { return Response.Feed; }
        }

        public HtmlForm[] Forms
        {
            get { return Response.Forms; }
        }

        public HtmlAgilityPack.HtmlDocument Html
        {
            get { return Response.Html; }
        }

        public HtmlDocumentOptions HtmlOptions
        {
            get { return Response.HtmlOptions; }
            set { Response.HtmlOptions = value; }
        }

        public string HtmlText
        {
            get { return Response.HtmlText; }
        }

        public string[] HtmlTextFragments
        {
            get { return Response.HtmlTextFragments; }
        }

        public Newtonsoft.Json.Linq.JObject Json
        {
            get { return Response.Json; }
        }

        public HttpRequestProcessingInfo ProcessingInfo { get; private set; }

        /// <summary>
        /// Process measures this around ProcessCompleteRequest, so it includes the user delegates
        /// and the awaiter continuation.
        /// </summary>
        public TimeSpan ProcessingTime { get; internal set; }

        public HttpResponse Response { get; private set; }

        public TimeSpan ResponseTime { get; internal set; }

        /// <summary>
        /// The URL actually requested, after any datacenter host substitution.
        /// </summary>
        public Uri Url { get; private set; }

        public System.Xml.XmlDocument Xml
        {
            get { return Response.Xml; }
        }

        /// <summary>
        /// These static methods are the handlers given to AsyncWebRequestConfig. Each one casts the
        /// request's context object, which StartWork passes as this instance, and drops the call if
        /// that object is null or disposed. The unlocked check is repeated under disposeLock in the
        /// instance handler.
        /// </summary>
        internal static void AsyncWebRequestDataRecceiveCallback(AsyncWebRequest request, byte[] buffer, int count)
        {
            HttpRequest httpRequest = (HttpRequest)request.Context;
            if (httpRequest == null || httpRequest.IsDisposed)
            {
                return;
            }

            httpRequest.OnAsyncWebRequestDataRecceiveCallback(request, buffer, count);
        }

        internal static void AsyncWebRequestErrorCallback(AsyncWebRequest request, Exception e)
        {
            HttpRequest httpRequest = (HttpRequest)request.Context;
            if (httpRequest == null || httpRequest.IsDisposed)
            {
                return;
            }

            httpRequest.OnAsyncWebRequestErrorCallback(request, e);
        }

        internal static void AsyncWebRequestFinishCallback(AsyncWebRequest request)
        {
            HttpRequest httpRequest = (HttpRequest)request.Context;
            if (httpRequest == null || httpRequest.IsDisposed)
            {
                return;
            }

            httpRequest.OnAsyncWebRequestFinishCallback(request);
        }

        internal static void AsyncWebRequestGetResponseCallback(AsyncWebRequest request, WebResponse response)
        {
            HttpRequest httpRequest = (HttpRequest)request.Context;
            if (httpRequest == null || httpRequest.IsDisposed)
            {
                return;
            }

            httpRequest.OnAsyncWebRequestGetResponseCallback(request, response);
        }

        /// <summary>
        /// Appends each received chunk to the response buffer. That buffer only exists after the
        /// get-response handler has run.
        /// </summary>
        internal void OnAsyncWebRequestDataRecceiveCallback(AsyncWebRequest request, byte[] buffer, int count)
        {
            lock (disposeLock)
            {
                if (IsDisposed)
                {
                    return;
                }

                Response.StoreRequestStateReadBytes(buffer, count);
            }
        }

        /// <summary>
        /// Records the error and timings, then queues this child for processing. Clearing
        /// webRequest afterwards turns later Abort calls into no-ops.
        /// </summary>
        internal void OnAsyncWebRequestErrorCallback(AsyncWebRequest request, Exception e)
        {
            lock (disposeLock)
            {
                if (IsDisposed)
                {
                    return;
                }

                if (Response != null)
                {
                    Response.StoreRequestStateError(e);
                }

                DownloadTime = request.DownloadTime;
                ResponseTime = request.ResponseTime;

                OnRequestComplete();
                webRequest = null;
            }
        }

        /// <summary>
        /// Uses the same completion path as the error handler, but stamps RequestEnd instead of
        /// storing an exception.
        /// </summary>
        internal void OnAsyncWebRequestFinishCallback(AsyncWebRequest request)
        {
            lock (disposeLock)
            {
                if (IsDisposed)
                {
                    return;
                }

                DownloadTime = request.DownloadTime;
                ResponseTime = request.ResponseTime;

                Response.StoreRequestStateFinish();

                OnRequestComplete();
                webRequest = null;
            }
        }

        /// <summary>
        /// Creates the body buffer. The response is kept only if it is an HttpWebResponse; any
        /// other type leaves Response.Response null, and its status code then reads as 0.
        /// </summary>
        internal void OnAsyncWebRequestGetResponseCallback(AsyncWebRequest request, WebResponse response)
        {
            lock (disposeLock)
            {
                if (IsDisposed)
                {
                    return;
                }

                Response.StoreRequestStateGetResponse(response);
            }
        }

        /// <summary>
        /// Without a task or an engine nothing is queued, so Process never runs for this request.
        /// </summary>
        internal void OnRequestComplete()
        {
            if (Task == null || Task.Engine == null)
            {
                return;
            }

            Task.RegisterWorkflowChildForProcessing(this);
        }

        /// <summary>
        /// Does nothing before StartWork creates the request or after a completion handler has
        /// cleared it.
        /// </summary>
        protected override void Abort()
        {
            lock (disposeLock)
            {
                if (IsDisposed)
                {
                    return;
                }

                if (webRequest != null)
                {
                    webRequest.Abort();
                }
            }
        }

        protected override ProcessingInfoBase GetProcessingInfo()
        {
            return ProcessingInfo;
        }

        /// <summary>
        /// EndReference runs whatever the value of releaseManagedResources, pairing with the
        /// BeginReference in the constructor.
        /// </summary>
        protected override void OnDispose(bool releaseManagedResources)
        {
            if (Config != null && Config.ProxyDatacenterAccess != null)
            {
                Config.ProxyDatacenterAccess.EndReference();
            }

            if (releaseManagedResources)
            {
                Config = null;
                Url = null;

                // Taken under the lock, so a callback that already passed its disposed check ends
                // first.
                lock (disposeLock)
                {
                    if (Response != null)
                    {
                        Response.Dispose();
                        Response = null;
                    }
                }
            }

            base.OnDispose(releaseManagedResources);
        }

        /// <summary>
        /// Runs when the task picks up the child registered in OnRequestComplete. Holding the lock
        /// keeps Response from being disposed during classification and the user delegates. The
        /// finally block records the timing and marks completion even when a delegate throws, and
        /// that exception then propagates.
        /// </summary>
        protected override void Process()
        {
            DateTime processingStart = DateTime.UtcNow;
            lock (disposeLock)
            {
                if (IsDisposed)
                {
                    return;
                }

                try
                {
                    ProcessCompleteRequest();
                }
                finally
                {
                    ProcessingTime = DateTime.UtcNow - processingStart;
                    FinalizeProcessedRequest();
                }
            }
        }

        /// <summary>
        /// The WebRequest is created under the lock, so a concurrent disposal either comes first
        /// and the method returns, or comes after the field is set.
        /// </summary>
        protected override void StartWork()
        {
            Task.Engine.LogMessage(false, "Begin Request: " + Url, null);

            AsyncWebRequestConfig config = new AsyncWebRequestConfig
            {
                GetResponseHandler = AsyncWebRequestGetResponseCallback,
                DataRecceiveHandler = AsyncWebRequestDataRecceiveCallback,
                FinishHandler = AsyncWebRequestFinishCallback,
                ErrorHandler = AsyncWebRequestErrorCallback,
                AllowedServers = Config.Quota.AllowedServers,
                ResponseTimeout = Config.Quota.ResponseTimeoutMilliseconds,
                OperationTimeout = Config.Quota.OperationTimeoutMilliseconds,
                MaxDownloadSize = Config.Quota.MaxDownloadSize
            };

            lock (disposeLock)
            {
                if (IsDisposed)
                {
                    return;
                }

                webRequest = WebRequest.Create(Url);
            }
            
            // Clearing the proxy stops WebRequest from using its default proxy unless the access
            // path supplies one.
            webRequest.Proxy = null;
            if (Config.ProxyDatacenterAccess != null && Config.ProxyDatacenterAccess.AccessPath.HasProxy)
            {
                webRequest.Proxy = Config.ProxyDatacenterAccess.AccessPath.GetWebProxy();
            }

            HttpPostRequestData postRequest = Config.PostRequest;
            if (postRequest != null)
            {
                webRequest.Method = "POST";
                webRequest.ContentType = postRequest.ContentType;
                // The length comes from the body; the body itself is written just before queuing.
                webRequest.ContentLength = postRequest.Data.Length;
            }

            HttpWebRequest httpRequest = webRequest as HttpWebRequest;
            if (httpRequest != null)
            {
                httpRequest.AllowAutoRedirect = Config.AutoPerformRedirects;
                httpRequest.CookieContainer = Config.CookieContainer;

                if (Config.Headers != null)
                {
                    foreach (var headerEntry in Config.Headers)
                    {
                        // Restricted headers go through the typed properties, because
                        // WebHeaderCollection.Add rejects them on an HttpWebRequest. Keys are
                        // matched case-insensitively, date values go through DateTime.Parse, and
                        // every other key is added as is.
                        switch (headerEntry.Key.ToLower())
                        {
                            case "accept":
                                httpRequest.Accept = headerEntry.Value;
                                break;
                            case "connection":
                                httpRequest.Connection = headerEntry.Value;
                                break;
                            case "content-type":
                                httpRequest.ContentType = headerEntry.Value;
                                break;
                            case "if-modified-since":
                                httpRequest.IfModifiedSince = DateTime.Parse(headerEntry.Value);
                                break;
                            case "date":
                                httpRequest.Date = DateTime.Parse(headerEntry.Value);
                                break;
                            case "expect":
                                httpRequest.Expect = headerEntry.Value;
                                break;
                            case "host":
                                httpRequest.Host = headerEntry.Value;
                                break;
                            case "referer":
                                httpRequest.Referer = headerEntry.Value;
                                break;
                            case "user-agent":
                                httpRequest.UserAgent = headerEntry.Value;
                                break;
                            default:
                                httpRequest.Headers.Add(headerEntry.Key, headerEntry.Value);
                                break;
                        }
                    }
                }

                // Adds a default Accept-Charset only when the caller supplied none.
                if (string.IsNullOrEmpty(webRequest.Headers["Accept-Charset"]))
                {
                    httpRequest.Headers.Add("Accept-Charset", "utf-8,ISO-8859-1;q=0.8,*;q=0.5");
                }

                // Always asks for gzip or deflate. HttpResponse.BinaryContent decompresses
                // according to the Content-Encoding the server returns.
                httpRequest.Headers.Add("Accept-Encoding", "gzip,deflate");

                // This runs after the header loop, so a "Host" entry in Config.Headers is always
                // overwritten. HostHeader wins when it is set; otherwise the authority of the
                // original config URL is used.
                if (!string.IsNullOrEmpty(Config.HostHeader))
                {
                    httpRequest.Host = Config.HostHeader;
                }
                else
                {
                    httpRequest.Host = Config.Url.Authority;
                }
            }

            // At None verbosity nothing is recorded here. Any other level stores the URLs and the
            // host, and Data also stores the full request headers.
            if (Task.TaskRequest.ProcessingInfoVerbosity != ProcessingInfoBase.VerbosityEnum.None)
            {
                ProcessingInfo.RequestUrl = Url.AbsoluteUri;
                ProcessingInfo.RequestConfigUrl = Config.Url.AbsoluteUri;

                if (httpRequest != null)
                {
                    ProcessingInfo.RequestHostHeader = httpRequest.Host;

                    if (Task.TaskRequest.ProcessingInfoVerbosity == ProcessingInfoBase.VerbosityEnum.Data)
                    {
                        ProcessingInfo.RequestHeaders = httpRequest.Headers.ToString();
                    }
                }
            }

            AsyncOperationProcessor processor = (AsyncOperationProcessor)Task.Engine.GetOperationProcessor(workflowProcessorIndex);
            var asyncWebRequest = new AsyncWebRequest(webRequest, config, this);

            // The body is written last: once the request stream is taken, no property may change.
            if (postRequest != null)
            {
                System.IO.Stream stream = webRequest.GetRequestStream();
                stream.Write(postRequest.Data, 0, postRequest.Data.Length);
                stream.Close();
            }

            // RequestStart is stamped after the headers are set and the body is written, just
            // before queuing.
            Response.StoreRequestStateStart(webRequest);
            processor.AddOperation(asyncWebRequest);
        }

        /// <summary>
        /// Copies the timings into ProcessingInfo, logs the finish with the task number and
        /// workflow index, and sets IsComplete last.
        /// </summary>
        private void FinalizeProcessedRequest()
        {
            var result = Task.TaskResult;

            ProcessingInfo.DownloadTime = DownloadTime;
            ProcessingInfo.ResponseTime = ResponseTime;
            ProcessingInfo.ProcessingTime = ProcessingTime;

            string succMessage = "Request " + Task.TaskNumber + "." + WorkflowIndex + " Finish: " + Url;
            string failMessage = string.Empty;

            Task.Engine.LogMessage(false, succMessage, failMessage);

            ProcessingInfo.IsComplete = true;
        }

        /// <summary>
        /// An exception recorded earlier, such as one from the constructor, wins over the
        /// response's exception. A non-WebException maps to UnknownError.
        /// </summary>
        private void ProcessCompleteRequest()
        {
            var request = Task.TaskRequest;
            var result = Task.TaskResult;

            ProcessingInfo.InfoVerbosity = request.ProcessingInfoVerbosity;
            if (ProcessingInfo.Exception == null && Response != null && Response.Exception != null)
            {
                ProcessingInfo.Exception = new ExceptionInfo(Response.Exception);

                WebException webException = Response.Exception as System.Net.WebException;
                if (webException != null)
                {
                    ProcessingInfo.WebExceptionStatusCode = webException.Status;
                }
                else
                {
                    ProcessingInfo.WebExceptionStatusCode = System.Net.WebExceptionStatus.UnknownError;
                }
            }

            // Raw response data is captured only at Data verbosity, and only when an
            // HttpWebResponse arrived.
            if (request.ProcessingInfoVerbosity == ProcessingInfoBase.VerbosityEnum.Data &&
                Response.Response != null)
            {
                ProcessingInfo.ResponseRawContent = Response.RawContent;
                ProcessingInfo.ResponseContentEncoding = Response.ContentEncoding;
                ProcessingInfo.ResponseCharacterSet = Response.CharacterSet;
                ProcessingInfo.ResponseContentType = Response.ContentType;
                ProcessingInfo.ResponseServer = Response.Server;
                ProcessingInfo.ResponseUrl = Response.ResponseUrl.AbsoluteUri;
                ProcessingInfo.ResponseHeaders = Response.Headers.ToString();
            }

            // On failure the status code comes from the received response, which gives 0 when none
            // was an HttpWebResponse. The value is -1 only when Response itself is null.
            if (ProcessingInfo.Exception != null)
            {
                ProcessingInfo.Success = false;
                if (Response != null)
                {
                    ProcessingInfo.StatusCode = (int)Response.StatusCode;
                }
                else
                {
                    ProcessingInfo.StatusCode = -1;
                }
            }
            else
            {
                ProcessingInfo.StatusCode = (int)Response.StatusCode;
                ProcessingInfo.RedirectLocation = Response.RedirectLocation;
                ProcessingInfo.WebExceptionStatusCode = WebExceptionStatus.Success;

                // Without an exception, success means the status is listed in SuccessStatusCodes.
                // With the defaults, a 302 succeeds while a 404 takes the Failed path.
                if (Config.SuccessStatusCodes.Contains(Response.StatusCode))
                {
                    ProcessingInfo.Success = true;
                }
                else
                {
                    ProcessingInfo.Success = false;
                }
            }

            // For each outcome the order is: outcome delegate, then Finally, then the awaiter
            // continuation if that outcome's flag is set. If any of them throws, the rest are
            // skipped, the exception is recorded unless one already was, Success becomes false,
            // and the exception is rethrown.
            try
            {
                if (ProcessingInfo.Success)
                {
                    if (Config.Successful != null)
                    {
                        Config.Successful(this);
                    }

                    if (Config.Finally != null)
                    {
                        Config.Finally(this);
                    }

                    if (awaiter != null && Config.AwaitProcessing.HasFlag(AwaitProcessingEnum.Success))
                    {
                        awaiter.ExecuteContinuation(this);
                    }
                }
                else
                {
                    if (Config.Failed != null)
                    {
                        Config.Failed(this);
                    }

                    if (Config.Finally != null)
                    {
                        Config.Finally(this);
                    }

                    if (awaiter != null && Config.AwaitProcessing.HasFlag(AwaitProcessingEnum.Failed))
                    {
                        awaiter.ExecuteContinuation(this);
                    }
                }
            }
            catch (Exception e)
            {
                if (ProcessingInfo.Exception == null)
                {
                    ProcessingInfo.Exception = new ExceptionInfo(e);
                }

                ProcessingInfo.Success = false;
                throw;
            }
        }
    }
}
