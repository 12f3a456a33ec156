/*
 * Holds every setting an HttpRequest reads: target URL, quota, headers, POST body, proxy access,
 * status-code rules and the outcome delegates. Only the members marked DataMember take part in
 * data-contract serialization; the delegates, cookie container, proxy scope and URL do not.
 */
namespace CrawlerLib.Engine.Workflow.Http
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Reflection;
    using System.Runtime.Serialization;

    [DataContract]
    [KnownType(typeof(HttpStatusCode))]
    [Obfuscation(Exclude = true)]
    public class HttpRequestConfig
    {
        public HttpRequestConfig()
        {
            AnalyzeStatusCodes = new List<HttpStatusCode>(1);
            AnalyzeStatusCodes.Add(HttpStatusCode.OK);

            // Redirect codes are listed because AutoPerformRedirects defaults to false, so a 301
            // or 302 arrives as the final response and counts as success.
            SuccessStatusCodes = new List<HttpStatusCode>(4);
            SuccessStatusCodes.Add(HttpStatusCode.OK);
            SuccessStatusCodes.Add(HttpStatusCode.Found);
            SuccessStatusCodes.Add(HttpStatusCode.TemporaryRedirect);
            SuccessStatusCodes.Add(HttpStatusCode.MovedPermanently);

            // By default, continuations run only on success; add the Failed flag to resume on
            // failure too.
            AwaitProcessing = AwaitProcessingEnum.Success;

            Quota = new HttpRequestQuota();
        }

        #region Properties

        [DataMember]
        public List<HttpStatusCode> AnalyzeStatusCodes { get; set; }

        [DataMember]
        public bool AutoPerformRedirects { get; set; }

        public AwaitProcessingEnum AwaitProcessing { get; set; }

        public CookieContainer CookieContainer { get; set; }

        public Action<HttpRequest> Failed { get; set; }

        public Action<HttpRequest> Finally { get; set; }

        [DataMember]
        public List<KeyValuePair<string, string>> Headers { get; set; }

        [DataMember]
        public string HostHeader { get; set; }

        [DataMember]
        public HttpPostRequestData PostRequest { get; set; }

        public AccessPathScope<HttpProxyDatacenterAccessPath> ProxyDatacenterAccess { get; set; }

        [DataMember]
        public HttpRequestQuota Quota { get; set; }

        public object RequestContext { get; set; }

        [DataMember]
        public List<HttpStatusCode> SuccessStatusCodes { get; set; }

        public Action<HttpRequest> Successful { get; set; }

        public Uri Url { get; set; }

        #endregion
    }
}
