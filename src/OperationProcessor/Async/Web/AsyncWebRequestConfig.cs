namespace CrawlerLib.Engine.OperationProcessor.Async.Web
{
    using System;
    using System.Net;
    using System.Reflection;

    /// <summary>
    /// The handlers are marked NonSerialized. They are called on worker threads and may be null.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class AsyncWebRequestConfig
    {
        [NonSerialized] 

        public OnDataRecceiveDelegate DataRecceiveHandler;

        [NonSerialized] 

        public OnErrorDelegate ErrorHandler;

        [NonSerialized] 

        public OnFinishDelegate FinishHandler;

        [NonSerialized] 

        public OnGetResponseDelegate GetResponseHandler;

        public AsyncWebRequestConfig()
        {
            // The defaults are a 16 KB buffer, a 20 s response timeout, a 1 h operation timeout
            // and a 10 MB download limit.
            this.ReadBufferSize = 16 * 1024;
            this.ResponseTimeout = 20000;
            this.OperationTimeout = 60 * 60 * 1000;
            this.MaxDownloadSize = 10 * 1024 * 1024;
        }

        /// <summary>
        /// Restrict Server response header to specific servers
        /// </summary>
        public string[] AllowedServers
        {
            get;
            set;
        }

        /// <summary>
        /// Maximum download size
        /// </summary>
        public int MaxDownloadSize
        {
            get;
            set;
        }

        /// <summary>
        /// Time in milliseconds allowed from the start of OnGetResponse until the request is executed.
        /// This is the connect timeout + transmit + receive of all bytes
        /// </summary>
        public int OperationTimeout
        {
            get;
            set;
        }

        /// <summary>
        /// The read buffer size value is used when allocating an internal buffer
        /// </summary>
        public int ReadBufferSize
        {
            get;
            set;
        }

        /// <summary>
        /// Time in milliseconds allowed from the start of the first OnWatchdog() until GetResponseTimeout.
        /// Throws a ResponseTimeoutException at this time.
        /// This is the connect timeout + transmit for a webrequest
        /// </summary>
        public int ResponseTimeout
        {
            get;
            set;
        }

        /// <summary>
        /// The buffer is reused on the next read, so only the first count bytes are valid and they
        /// must be copied if kept.
        /// </summary>
        public delegate void OnDataRecceiveDelegate(AsyncWebRequest request, byte[] buffer, int count);

        public delegate void OnErrorDelegate(AsyncWebRequest request, Exception exception);

        public delegate void OnFinishDelegate(AsyncWebRequest request);

        public delegate void OnGetResponseDelegate(AsyncWebRequest request, WebResponse response);
    }
}
