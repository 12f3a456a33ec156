using System.Runtime.Serialization;

namespace CrawlerLib.Engine.Workflow.Http {
	/// <summary>
	/// Represents a directive for the configuration of a http request quota
	/// </summary>
	[DataContract]
	[System.Reflection.Obfuscation(Exclude = true)]
	public class HttpRequestQuota {
		/// <summary>
		/// Initializes a new instance of class <see cref="HttpRequestQuota"/> class with default values
		/// </summary>
		public HttpRequestQuota() {
			// The product is 10,475,520 bytes, slightly under 10 MiB (10,485,760 bytes), because
			// it uses 1023 rather than 1024.
			this.MaxDownloadSize = 10 * 1023 * 1024; // about 10MB
			// The value is 1,200,000 ms, or 20 minutes; it bounds the whole request.
			this.OperationTimeoutMilliseconds = 20 * 60 * 1000; // 20 minutes
			// The value is 120,000 ms, or 2 minutes.
			this.ResponseTimeoutMilliseconds = 2 * 60 * 1000; // 2 minutes
		}

		/// <summary>
		/// Gets or sets the server names that all web request must match.
		/// </summary>
		/// <value>The allowed servers</value>
		[DataMember]
		public string[] AllowedServers { get; set; }

		/// <summary>
		/// Gets or sets the maximum download size
		/// </summary>
		/// <value>The maximum download size</value>
		[DataMember]
		public int MaxDownloadSize { get; set; }

		/// <summary>
		/// Gets or sets a value in milliseconds which defines how long a request can run
		/// </summary>
		/// <value>The operation timeout</value>
		[DataMember]
		public int OperationTimeoutMilliseconds { get; set; }

		/// <summary>
		/// Gets or sets a value in milliseconds which defines how long a request can run until response has been completely received
		/// </summary>
		/// <value>The response timeout</value>
		[DataMember]
		public int ResponseTimeoutMilliseconds { get; set; }
	}
}
