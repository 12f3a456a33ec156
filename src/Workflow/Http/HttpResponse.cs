/*
 * Buffers the body of one HTTP response and exposes it in several parsed forms. HttpRequest feeds
 * it in this order: StoreRequestStateStart, then StoreRequestStateGetResponse, which creates the
 * buffer, then any number of StoreRequestStateReadBytes calls, then Finish or Error. Readers go
 * through RawContent, which freezes the buffer into a byte array, then BinaryContent
 * (decompressed), Content (decoded text) and the Html, Xml, Json and Feed views, each built on
 * first access and cached. Dispose drops the cached views and the response reference.
 */
namespace CrawlerLib.Engine.Workflow.Http
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Net;
    using System.Reflection;
    using System.Text;
    using System.Xml;

    using HtmlAgilityPack;

    using Newtonsoft.Json.Linq;    
    using System.ServiceModel.Syndication;

    [Obfuscation(Exclude = true)]
    public class HttpResponse : IDisposable
    {
        /// <summary>
        /// Bits combine. Binary marks any body, and the higher bits say which text parsers apply.
        /// </summary>
        [Flags]
        public enum ContentFormatsEnum
        {
            Nothing = 0x00,
            Binary = 0x01,

            Text = 0x100,
            Html = 0x200,
            Xml = 0x400,
            Json = 0x800,
            Feed = 0x1000,
        }

        /// <summary>
        /// Nothing also means "not computed yet", so a response without a body recomputes the
        /// formats on every read.
        /// </summary>
        private ContentFormatsEnum contentFormats = ContentFormatsEnum.Nothing;
        private SyndicationFeed feed;
        private HtmlDocument html;
        private string[] htmlTextFragments;
        private JObject json;
        
        private byte[] rawContent;
        private MemoryStream rawContentStream;

        private string stringContent;
        private XmlDocument xml;

        /// <summary>
        /// Replacing the default flags with CanOverlap alone makes form and option elements keep
        /// their child nodes. The setting is static, so it applies to every HtmlDocument in the
        /// process.
        /// </summary>
        static HttpResponse()
        {
            HtmlNode.ElementsFlags["form"] = HtmlElementFlag.CanOverlap;
            HtmlNode.ElementsFlags["option"] = HtmlElementFlag.CanOverlap;
        }

        public HttpResponse()
        {
            // MinValue means the timestamp has not been set yet.
            RequestStart = DateTime.MinValue;
            RequestEnd = DateTime.MinValue;

            HtmlOptions = new HtmlDocumentOptions();
        }

        /// <summary>
        /// The finalizer path still clears the fields and disposes the buffer through
        /// Dispose(false).
        /// </summary>
        ~HttpResponse()
        {
            Dispose(false);
        }

        #region Properties

        /// <summary>
        /// Builds a fresh decompressed copy on every read, without caching. gzip and deflate are
        /// decoded according to Content-Encoding; any other value returns the bytes as stored.
        /// </summary>
        public byte[] BinaryContent
        {
            get
            {
                if (RawContent == null)
                {
                    return null;
                }

                System.IO.Stream stream = new System.IO.MemoryStream(RawContent);

                switch (ContentEncoding.ToLowerInvariant())
                {
                    case "gzip":
                        stream = new GZipStream(stream, CompressionMode.Decompress, true);
                        break;
                    case "deflate":
                        stream = new DeflateStream(stream, CompressionMode.Decompress, true);
                        break;
                }

                byte[] uncompressed;
                using (stream)
                using (MemoryStream decompressedStream = new MemoryStream())
                {
                    stream.CopyTo(decompressedStream);
                    uncompressed = decompressedStream.ToArray();
                }

                return uncompressed;
            }
        }

        public string CharacterSet
        {
            get
            {
                if (Response == null)
                {
                    return null;
                }

                return Response.CharacterSet;
            }
        }

        /// <summary>
        /// Decoded once and cached. The server's charset is used, or ISO_8859-1 when it is empty. A
        /// name that Encoding.GetEncoding rejects falls back to UTF-8, and StreamReader still
        /// honours a byte-order mark.
        /// </summary>
        public string Content
        {
            get
            {
                if (stringContent == null)
                {
                    if (RawContent == null)
                    {
                        return null;
                    }

                    string charsetName = Response.CharacterSet;
                    if (string.IsNullOrEmpty(charsetName))
                    {
                        charsetName = "ISO_8859-1";
                    }

                    Encoding encoding = null;
                    try
                    {
                        encoding = Encoding.GetEncoding(charsetName);
                    }
                    catch (Exception)
                    {
                    }

                    if (encoding == null)
                    {
                        encoding = Encoding.UTF8;
                    }

                    using (System.IO.Stream srcStream = new System.IO.MemoryStream(BinaryContent))
                    {
                        System.IO.TextReader textReader = new StreamReader(srcStream, encoding);
                        stringContent = textReader.ReadToEnd();
                    }
                }

                return stringContent;
            }
        }

        public string ContentEncoding
        {
            get
            {
                if (Response == null)
                {
                    return null;
                }

                return Response.ContentEncoding;
            }
        }

        /// <summary>
        /// Cached after the first result that is not Nothing.
        /// </summary>
        public ContentFormatsEnum ContentFormats
        {
            get
            {
                if (contentFormats == ContentFormatsEnum.Nothing)
                {
                    contentFormats = GetContentFormats();
                }

                return contentFormats;
            }
        }

        public string ContentType
        {
            get
            {
                if (Response == null)
                {
                    return null;
                }

                return Response.ContentType;
            }
        }

        public CookieCollection Cookies
        {
            get
            {
                if (Response == null)
                {
                    return null;
                }

                return Response.Cookies;
            }
        }

        public Exception Exception { get; set; }

        /// <summary>
        /// Parses Content whenever it is requested, without checking the content type. Callers can
        /// consult ContentFormats first.
        /// </summary>
        public SyndicationFeed Feed
        {
            get
            {
                if (Content == null)
                {
                    return null;
                }

                if (feed == null)
                {
                    StringReader stringReader = new StringReader(Content);
                    XmlReader xmlReader = XmlReader.Create(stringReader);
                    feed = SyndicationFeed.Load(xmlReader);
                }

                return feed;
            }
        }

        /// <summary>
        /// The form list is rebuilt on each call from the cached Html document.
        /// </summary>
        public HtmlForm[] Forms
        {
            get
            {
                if (Response == null)
                {
                    return null;
                }

                return HtmlForm.GetForms(Html.DocumentNode);
            }
        }

        public WebHeaderCollection Headers
        {
            get
            {
                if (Response == null)
                {
                    return null;
                }

                return Response.Headers;
            }
        }

        /// <summary>
        /// HtmlOptions apply only at the first parse, so later changes to them do not affect the
        /// cached document.
        /// </summary>
        public HtmlDocument Html
        {
            get
            {
                if (Content == null)
                {
                    return null;
                }

                if (html == null)
                {
                    html = new HtmlDocument();
                    html.OptionAutoCloseOnEnd = HtmlOptions.AutoCloseTasgsOnEnd;
                    html.OptionFixNestedTags = HtmlOptions.FixNestedTags;
                    html.OptionUseIdAttribute = HtmlOptions.UseIdAttribute;
                    html.OptionCheckSyntax = HtmlOptions.CheckSyntax;
                    html.LoadHtml(Content);

                    if (HtmlOptions.RemoveComments)
                    {
                        HtmlHelper.RemoveComments(html.DocumentNode);
                    }
                }

                return html;
            }
        }

        public HtmlDocumentOptions HtmlOptions { get; set; }

        public string HtmlText
        {
            get
            {
                if (HtmlTextFragments == null)
                {
                    return null;
                }

                return HtmlHelper.GetTextFromFragments(HtmlTextFragments);
            }
        }

        /// <summary>
        /// The fragments are cached; HtmlText joins them again on every call.
        /// </summary>
        public string[] HtmlTextFragments
        {
            get
            {
                if (Html == null)
                {
                    return null;
                }

                if (htmlTextFragments == null)
                {
                    htmlTextFragments = HtmlHelper.GetHtmlTextFragments(Html);
                }

                return htmlTextFragments;
            }
        }

        public bool IsDisposed { get; set; }

        public JObject Json
        {
            get
            {
                if (Content == null)
                {
                    return null;
                }

                if (json == null)
                {
                    json = JObject.Parse(Content);
                }

                return json;
            }
        }

        /// <summary>
        /// The first read converts the buffer to an array and disposes the stream; later reads
        /// return the same array. It has to be read only after the download has finished, because
        /// StoreRequestStateReadBytes needs the stream.
        /// </summary>
        public byte[] RawContent
        {
            get
            {
                if (Response == null)
                {
                    return null;
                }

                if (rawContent == null)
                {
                    if (rawContentStream == null)
                    {
                        return null;
                    }

                    rawContent = rawContentStream.ToArray();

                    rawContentStream.Dispose();
                    rawContentStream = null;
                }

                return rawContent;
            }
        }

        /// <summary>
        /// Reads the Location header, which is null when the server sent none.
        /// </summary>
        public string RedirectLocation
        {
            get
            {
                if (Response == null)
                {
                    return null;
                }

                return Response.Headers["location"];
            }
        }

        public DateTime RequestEnd { get; set; }

        public DateTime RequestStart { get; set; }

        public HttpWebResponse Response { get; set; }

        public Uri ResponseUrl
        {
            get
            {
                if (Response == null)
                {
                    return null;
                }

                return Response.ResponseUri;
            }
        }

        public string Server
        {
            get
            {
                if (Response == null)
                {
                    return null;
                }

                return Response.Server;
            }
        }

        /// <summary>
        /// Returns 0 when no HttpWebResponse was stored.
        /// </summary>
        public HttpStatusCode StatusCode
        {
            get
            {
                if (Response == null)
                {
                    return 0;
                }

                return Response.StatusCode;
            }
        }

        /// <summary>
        /// With XmlResolver set to null, no external DTDs or entities are fetched while loading.
        /// </summary>
        public XmlDocument Xml
        {
            get
            {
                if (Response == null)
                {
                    return null;
                }

                if (xml == null)
                {
                    xml = new XmlDocument();
                    xml.XmlResolver = null;
                    xml.LoadXml(Content);
                }

                return xml;
            }
        }

        #endregion

        #region Methods

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void StoreRequestStateError(Exception e)
        {
            Exception = e;
        }

        public void StoreRequestStateFinish()
        {
            RequestEnd = DateTime.UtcNow;
        }

        /// <summary>
        /// Each call starts a new, empty buffer.
        /// </summary>
        public void StoreRequestStateGetResponse(WebResponse response)
        {
            rawContentStream = new MemoryStream();

            HttpWebResponse httpResponse = response as HttpWebResponse;
            if (httpResponse != null)
            {
                Response = httpResponse;
            }
        }

        public void StoreRequestStateReadBytes(byte[] buffer, int readCount)
        {
            rawContentStream.Write(buffer, 0, readCount);
        }

        public void StoreRequestStateStart(WebRequest request)
        {
            RequestStart = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Guarded by IsDisposed, so later calls do nothing. It drops the response reference and
        /// clears the parsed HTML tree's child nodes.
        /// </summary>
        protected virtual void Dispose(bool callFromDispose)
        {
            if (!IsDisposed)
            {
                IsDisposed = true;

                stringContent = null;
                Response = null;
                if (html != null)
                {
                    html.DocumentNode.ChildNodes.Clear();
                }

                if (rawContentStream != null)
                {
                    rawContentStream.Dispose();
                }
                rawContentStream = null;

                html = null;
                feed = null;
            }
        }

        /// <summary>
        /// For example, "text/html; charset=utf-8" is cut at the ';', trimmed and lowered to
        /// "text/html", which gives Binary|Text|Html. Because endPos must be greater than 0, a
        /// value starting with ';' is kept whole.
        /// </summary>
        private ContentFormatsEnum GetContentFormats()
        {
            ContentFormatsEnum formats = ContentFormatsEnum.Nothing;

            if (RawContent == null)
            {
                return formats;
            }

            formats |= ContentFormatsEnum.Binary;

            string contentType = ContentType;
            if (contentType != null)
            {
                int endPos = contentType.IndexOf(';');
                if (endPos > 0)
                {
                    contentType = contentType.Substring(0, endPos);
                }

                contentType = contentType.Trim().ToLowerInvariant();

                switch (contentType)
                {
                    case "application/json":
                    case "text/json":
                    case "text/x-json":
                        formats |= ContentFormatsEnum.Text;
                        formats |= ContentFormatsEnum.Json;
                        break;

                    case "application/rss+xml":
                    case "application/atom+xml":
                    case "application/rdf+xml":
                        formats |= ContentFormatsEnum.Text;
                        formats |= ContentFormatsEnum.Xml;
                        formats |= ContentFormatsEnum.Feed;
                        break;

                    case "application/xml":
                        formats |= ContentFormatsEnum.Text;
                        formats |= ContentFormatsEnum.Xml;
                        break;

                    case "text/html":
                        formats |= ContentFormatsEnum.Text;
                        formats |= ContentFormatsEnum.Html;
                        break;

                    case "application/xhtml+xml":
                        formats |= ContentFormatsEnum.Text;
                        formats |= ContentFormatsEnum.Xml;
                        formats |= ContentFormatsEnum.Html;
                        break;

                    case "text/plain":
                        formats |= ContentFormatsEnum.Text;
                        break;

                    default:
                        if (contentType.StartsWith("text/"))
                        {
                            formats |= ContentFormatsEnum.Text;
                        }

                        break;
                }
            }

            return formats;
        }

        private Stream GetUncompressedStream()
        {
            rawContentStream.Seek(0, SeekOrigin.Begin);

            switch (Response.ContentEncoding.ToLowerInvariant())
            {
                case "gzip":
                    return new GZipStream(rawContentStream, CompressionMode.Decompress, true);

                case "deflate":
                    return new DeflateStream(rawContentStream, CompressionMode.Decompress, true);
            }

            return rawContentStream;
        }
        #endregion
    }
}
