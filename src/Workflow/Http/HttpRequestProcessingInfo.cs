using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.Serialization;
using System.Text;

namespace CrawlerLib.Engine.Workflow.Http {
	/// <summary>
	/// Provides properties that contains information about the result of an http web request
	/// </summary>
	[DataContract]
	[System.Reflection.Obfuscation(Exclude = true)]
	public class HttpRequestProcessingInfo : RequestProcessingInfoBase {
		/// <summary>
		/// Gets a string that represents the current object.
		/// </summary>
		/// <returns>
		/// A string that represents the current object.
		/// </returns>
		public override string ToString() {
			return "HttpRequest " + base.ToString();
		}

		/// <summary>
		/// Gets the time for requesting document from remote system
		/// </summary>
		/// <value>The download time</value>
		[DataMember]
		public TimeSpan DownloadTime { get; internal set; }

		/// <summary>
		/// Gets the Uri the remote system requested to be follow
		/// </summary>
		/// <value>The remote redirect location</value>
		[DataMember]
		public string RedirectLocation { get; internal set; }

		/// <summary>
		/// Gets the requested config URL provided to the ProxySelector
		/// </summary>
		/// <value>The config URL</value>
		[DataMember]
		public string RequestConfigUrl { get; set; }

		/// <summary>
		/// Gets the request headers transmitted to the remote system
		/// </summary>
		/// <value>The Request headers</value>
		[DataMember]
		public string RequestHeaders { get; set; }

		/// <summary>
		/// Gets the request host header transmitted to the remote system
		/// </summary>
		/// <value>The Request host header</value>
		[DataMember]
		public string RequestHostHeader { get; set; }

		/// <summary>
		/// Gets the requested Uri to be fetched
		/// </summary>
		/// <value>The request Uri</value>
		[DataMember]
		public string RequestUrl { get; set; }

		/// <summary>
		/// Gets the document as raw binary data provided by remote system
		/// </summary>
		/// <value>The binary content</value>
		public byte[] ResponseBinaryContent {
			get {
				if (ResponseRawContent == null) {
					return null;
				}

				Stream st = new MemoryStream(ResponseRawContent);
				// A null encoding is treated as an empty one. Any encoding other than gzip or
				// deflate, in any letter case, is passed through unchanged.
				switch ((ResponseContentEncoding ?? "").ToLowerInvariant()) {
					case "gzip":
						// leaveOpen is needed so that disposing the decompressor leaves the inner
						// stream alone; the outer using disposes only st.
						st = new GZipStream(st, CompressionMode.Decompress, leaveOpen: true);
						break;
					case "deflate":
						st = new DeflateStream(st, CompressionMode.Decompress, leaveOpen: true);
						break;
				}
				using (st) {
					// copy to output stream
					using (MemoryStream outputStream = new MemoryStream()) {
						st.CopyTo(outputStream);
						// This decompresses again on every property read, so cache the result when
						// reading it repeatedly.
						return outputStream.ToArray();
					}
				}
			}
		}

		/// <summary>
		/// Gets or sets the server supplied character set for the downloaded document
		/// </summary>
		/// <value>Character set</value>
		[DataMember]
		public string ResponseCharacterSet { get; set; }

		/// <summary>
		/// Gets the document converted into a string
		/// </summary>
		/// <value>String document</value>
		public string ResponseContent {
			get {
				if (ResponseRawContent == null) {
					return null;
				}

				string charset = ResponseCharacterSet;
				// A missing or empty charset falls back to ISO-8859-1, the HTTP default.
				if (string.IsNullOrEmpty(charset)) {
					charset = "ISO_8859-1"; // default according to http spec
				}
				Encoding contentEncoding = null;
				try {
					// may throws argument exception with Encoding.GetEncoding -> in this case use default
					contentEncoding = Encoding.GetEncoding(charset);
				}
				catch (Exception) { }
				// An unknown charset name leaves this null, and UTF-8 is used instead.
				if (contentEncoding == null) {
					contentEncoding = Encoding.UTF8;
				}
				// The text is decoded from the decompressed bytes, never from the raw bytes.
				using (Stream st = new MemoryStream(ResponseBinaryContent)) {
					TextReader tr = new StreamReader(st, contentEncoding);
					return tr.ReadToEnd();
				}
			}
		}

		/// <summary>
		/// Gets the server supplied content encoding (zipped or not)
		/// </summary>
		/// <value>Content encoding</value>
		[DataMember]
		public string ResponseContentEncoding { get; set; }

		/// <summary>
		/// Gets the server supplied SYSTEM content type
		/// </summary>
		/// <value>Content type</value>
		[DataMember]
		public string ResponseContentType { get; set; }

		/// <summary>
		/// Gets the response headers supplied by remote system
		/// </summary>
		/// <value>The Response headers</value>
		[DataMember]
		public string ResponseHeaders { get; set; }

		/// <summary>
		/// Gets or sets the document as raw binary data
		/// </summary>
		/// <value>The raw content</value>
		[DataMember]
		public byte[] ResponseRawContent { get; set; }

		/// <summary>
		/// Gets or sets the identification of the server that provided the document
		/// </summary>
		/// <value>The ID of the remote server</value>
		[DataMember]
		public string ResponseServer { get; set; }

		/// <summary>
		/// Gets the time for providing client with requested document
		/// </summary>
		/// <value>The response time</value>
		[DataMember]
		public TimeSpan ResponseTime { get; internal set; }

		/// <summary>
		/// Gets or sets the Uri the remote system calls the requested document
		/// </summary>
		/// <value>Remote Uri</value>
		[DataMember]
		public string ResponseUrl { get; set; }

		/// <summary>
		/// Gets the http status code the remote system sent for requested document
		/// </summary>
		/// <value>Status code</value>
		[DataMember]
		public int StatusCode { get; internal set; }

		/// <summary>
		/// Gets the .NET infrastructure status code reported by <see cref="WebException"/>
		/// </summary>
		/// <value>The web exception status code</value>
		[DataMember]
		public WebExceptionStatus WebExceptionStatusCode { get; internal set; }
	}
}
