/*
 * Downloads one web response as a chain of async steps driven by the base class: begin and end
 * GetResponse, then repeated buffer reads until the stream returns zero bytes. A private state
 * field moves from Start to GetResponse to ReadBytes and then to Finish, or to Error when OnError
 * records a failure. OnStart begins the call for the current state. OnProcess ends that call,
 * advances the state, passes data to the config's handlers, and throws when the size, total
 * duration or response timeout limit is passed. OnWatchdog raises the response timeout flag, and
 * OnFinish reports the outcome to the finish or error handler.
 */
namespace CrawlerLib.Engine.OperationProcessor.Async.Web
{
    using System;
    using System.IO;
    using System.Net;
    using System.Reflection;

    using CrawlerLib.Engine.OperationProcessor.Async;

    [Obfuscation(Exclude = true)]
    public class AsyncWebRequest : AsyncOperationSequenceBase
    {
        /// <summary>
        /// Set when the first step starts; DownloadTime and the OperationTimeout check both measure
        /// from it.
        /// </summary>
        internal DateTime requestStart;

        private readonly WebRequest webRequest;

        /// <summary>
        /// Set once by OnWatchdog; it makes the next OnProcess throw ResponseTimeoutException and
        /// turns a RequestCanceled WebException into that same exception.
        /// </summary>
        private bool asyncRequestTimeout;

        /// <summary>
        /// Allocated once after the response arrives and reused for every read, so data handlers
        /// must copy any bytes they keep.
        /// </summary>
        private byte[] readBuffer;

        private WebResponse response;

        private Stream responseStream;

        private StateEnum state;

        private int totalBytesRead;

        private Exception webRequestError;

        public AsyncWebRequest(WebRequest request, AsyncWebRequestConfig config, object context)
            : base(context)
        {
            this.webRequest = request;
            this.Config = config;

            // ReadWriteTimeout and Timeout both use OperationTimeout, so the synchronous timeouts
            // of the framework act only as a backstop to the checks in OnProcess. They are set
            // here, before a request body can be written.
            var httpWebRequest = request as HttpWebRequest;
            if (httpWebRequest != null)
            {
                httpWebRequest.ReadWriteTimeout = config.OperationTimeout;
            }

            request.Timeout = config.OperationTimeout;
        }

        public AsyncWebRequestConfig Config
        {
            get;
            private set;
        }

        public TimeSpan DownloadTime
        {
            get;
            internal set;
        }

        public override bool IsLastOperation
        {
            get
            {
                // True only in Finish or Error, the two states in which OnStart would throw.
                return this.state == StateEnum.Error || this.state == StateEnum.Finish;
            }
        }

        public TimeSpan ResponseTime
        {
            get;
            internal set;
        }

        protected override void OnAbort()
        {
            this.webRequest.Abort();
        }

        protected override void OnDispose()
        {
            // Aborting here cancels any request still in flight before the stream and response are
            // closed.
            if (this.webRequest != null)
            {
                this.webRequest.Abort();
            }

            if (this.responseStream != null)
            {
                this.responseStream.Close();
                this.responseStream = null;
            }

            if (this.response != null)
            {
                this.response.Close();
                this.response = null;
            }

            base.OnDispose();
        }

        protected override void OnError(Exception e)
        {
            // The state moves to Error first, so IsLastOperation becomes true even when no error
            // handler is set.
            this.state = StateEnum.Error;
            var webException = e as WebException;
            if (webException != null)
            {
                WebExceptionStatus status = webException.Status;
                // A cancelled request while the watchdog flag is set is reported as the response
                // timeout instead of as a plain WebException.
                if (status == WebExceptionStatus.RequestCanceled && this.asyncRequestTimeout)
                {
                    e = new ResponseTimeoutException(string.Format("Async Request response time exceeds ResponseTimeout( {0} mS )", this.Config.ResponseTimeout));
                }
            }

            this.webRequestError = e;
        }

        protected override void OnFinish()
        {
            switch (this.state)
            {
                case StateEnum.Finish:
                    if (this.Config.FinishHandler != null)
                    {
                        this.Config.FinishHandler(this);
                    }

                    break;
                case StateEnum.Error:
                    if (this.Config.ErrorHandler != null)
                    {
                        this.Config.ErrorHandler(this, this.webRequestError);
                    }

                    break;
                default:
                    // Reaching OnFinish in Start, GetResponse or ReadBytes means the sequence
                    // ended early, so it throws.
                    throw new InvalidOperationException("OnFinish() called in state: " + this.state);
            }
        }

        protected override void OnProcess(IAsyncResult asyncResult)
        {
            switch (this.state)
            {
                case StateEnum.GetResponse:
                    // The state advances before EndGetResponse, so the next OnStart begins a read;
                    // if this step throws, OnError overwrites the state with Error.
                    this.state = StateEnum.ReadBytes;
                    this.ResponseTime = (this.asyncOperationEndTick - this.asyncOperationStartTick);
                    try
                    {
                        try
                        {
                            this.response = this.webRequest.EndGetResponse(asyncResult);
                        }
                        catch (WebException e)
                        {
                            // A ProtocolError (an HTTP error status such as 404) still carries a
                            // response, which is kept and read like a success; any other status is
                            // rethrown.
                            this.response = e.Response;
                            WebExceptionStatus status = e.Status;
                            if (status != WebExceptionStatus.ProtocolError)
                            {
                                throw;
                            }
                        }
                    }
                    finally
                    {
                        // The finally block lets GetResponseHandler see the response even when a
                        // non-protocol WebException that carried one is rethrown.
                        this.currentAsyncOperation = null;
                        if (this.response != null && this.Config.GetResponseHandler != null)
                        {
                            this.Config.GetResponseHandler(this, this.response);
                        }
                    }

                    // The check is a case-insensitive prefix match, so header 'example/2.0' passes
                    // for allowed 'Example'. A missing or empty Server header, or an empty
                    // AllowedServers array, fails every response.
                    if (this.response.Headers != null && this.Config.AllowedServers != null)
                    {
                        bool foundAllowedServer = false;
                        string header = (this.response.Headers["server"] ?? string.Empty).ToLowerInvariant();
                        if (!string.IsNullOrEmpty(header))
                        {
                            foreach (string server in this.Config.AllowedServers)
                            {
                                if (header.StartsWith(server.ToLowerInvariant()))
                                {
                                    foundAllowedServer = true;
                                }
                            }
                        }

                        if (!foundAllowedServer)
                        {
                            throw new NotAllowedServerHeaderException(string.Format("Server Header '{0}' is not allowed", header));
                        }
                    }

                    this.responseStream = this.response.GetResponseStream();
                    this.readBuffer = new byte[this.Config.ReadBufferSize];
                    break;
                case StateEnum.ReadBytes:
                    // Zero bytes means end of stream: the download is complete and its total time
                    // is recorded.
                    int bytesRead = this.responseStream.EndRead(asyncResult);
                    if (bytesRead == 0)
                    {
                        this.state = StateEnum.Finish;
                        this.DownloadTime = DateTime.UtcNow - this.requestStart;
                    }
                    else
                    {
                        if (this.Config.DataRecceiveHandler != null)
                        {
                            this.Config.DataRecceiveHandler(this, this.readBuffer, bytesRead);
                        }

                        // The handler sees each chunk before it counts toward the limit below.
                        this.totalBytesRead += bytesRead;
                    }

                    break;
                default:
                    throw new InvalidOperationException("Called OnStart() in state: " + this.state);
            }

            // With the default 10 * 1024 * 1024 = 10485760, the read that pushes the total past
            // that number throws, after its chunk was already delivered to the data handler.
            if (this.totalBytesRead > this.Config.MaxDownloadSize)
            {
                throw new
                    MaxDownloadSizeExceededException(
                    "Current download size " + this.totalBytesRead + " exceeds MaxDownloadSize( " + this.Config.MaxDownloadSize + " bytes ).");
            }

            TimeSpan responseTime = (DateTime.UtcNow - this.requestStart);
            if (responseTime.TotalMilliseconds > this.Config.OperationTimeout)
            {
                throw
                    new OperationTimeoutException(string.Format(
                        "Operation duration of {0} mS exceeds OperationTimeout( {1} mS) ",
                        responseTime.TotalMilliseconds,
                        this.Config.OperationTimeout));
            }

            // A watchdog flag set during this step fails the operation even though the step itself
            // completed.
            if (this.asyncRequestTimeout)
            {
                throw
                    new ResponseTimeoutException(string.Format(
                        "Async Request response time exceeds ResponseTimeout( {0} mS )",
                        this.Config.ResponseTimeout));
            }
        }

        protected override IAsyncResult OnStart(AsyncCallback asyncCallback, AsyncOperationState asyncState)
        {
            switch (this.state)
            {
                case StateEnum.Start:
                    // Only the Start state sets requestStart, so later reads keep the original
                    // start time.
                    this.requestStart = DateTime.UtcNow;
                    this.state = StateEnum.GetResponse;
                    return this.webRequest.BeginGetResponse(asyncCallback, asyncState);
                case StateEnum.ReadBytes:
                    // Each read asks for a full buffer; EndRead reports how many bytes actually
                    // came back, which may be fewer.
                    return this.responseStream.BeginRead(
                        this.readBuffer,
                        0,
                        this.readBuffer.Length,
                        asyncCallback,
                        asyncState);
                default:
                    throw new InvalidOperationException("Called OnStart() in state: " + this.state);
            }
        }

        protected internal override bool OnWatchdog(DateTime now)
        {
            if (this.asyncRequestTimeout)
            {
                // Once the flag is set, later checks return false, so the timeout is signalled
                // only once.
                return false;
            }

            // Measured from asyncOperationStartTick; with the default ResponseTimeout of 20000, a
            // step started 20 seconds or more before now sets the flag and returns true.
            if ((now - this.asyncOperationStartTick).TotalMilliseconds >= this.Config.ResponseTimeout)
            {
                this.asyncRequestTimeout = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Start is the default value, so a new request begins there without setting state.
        /// </summary>
        private enum StateEnum
        {
            Start, 

            GetResponse, 

            ReadBytes, 

            Finish, 

            Error
        }
    }
}
