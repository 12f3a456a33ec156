using System.Runtime.Serialization;

namespace CrawlerLib.Engine.Workflow.Http {
	/// <summary>
	/// Provides an <see cref="AccessPathBase"/> for the use of <see cref="IUnreliableAccessPoint"/> in conjunction with <see cref="ProxySelector"/>
	/// </summary>
	[DataContract]
	[System.Reflection.Obfuscation(Exclude = true)]
	public class HttpProxyDatacenterAccessAddress : AccessPathAddressBase {
		/// <summary>
		/// Initializes a new instance of class <see cref="HttpProxyDatacenterAccessAddress"/> with null references for Proxy and Datacenter
		/// </summary>
		public HttpProxyDatacenterAccessAddress() {
		}

		/// <summary>
		/// Initializes a new instance of class <see cref="HttpProxyDatacenterAccessAddress"/>
		/// </summary>
		/// <param name="proxy">The proxy host/port for web requests</param>
		/// <param name="datacenter">The name of the datacenter from which requests will be made</param>
		public HttpProxyDatacenterAccessAddress(ProxyAddress proxy, DatacenterAddress datacenter) {
			// Either part may be null; HasProxy and HasDatacenter on the access path report which
			// parts are present.
			this.Proxy = proxy;
			this.Datacenter = datacenter;
		}

		/// <summary>
		/// Initializes a new instance of class <see cref="HttpProxyDatacenterAccessAddress"/>
		/// </summary>
		/// <param name="proxy">The proxy host/port for web requests</param>
		public HttpProxyDatacenterAccessAddress(ProxyAddress proxy) {
			// Datacenter stays null, so HasDatacenter on the resulting path is false.
			this.Proxy = proxy;
		}

		/// <summary>
		/// Initializes a new instance of class <see cref="HttpProxyDatacenterAccessAddress"/>
		/// </summary>
		/// <param name="datacenter">The name of the datacenter from which requests will be made</param>
		public HttpProxyDatacenterAccessAddress(DatacenterAddress datacenter) {
			// Proxy stays null, so HasProxy is false and GetWebProxy would fail on this path.
			this.Datacenter = datacenter;
		}

		/// <summary>
		/// Creates an concrete instance of an <see cref="AccessPathBase"/> from this address
		/// </summary>
		/// <returns>An instance of the derived <see cref="HttpProxyDatacenterAccessPath"/> class</returns>
		public override AccessPathBase CreateAccessPath() {
			// Each call returns a new path object that shares this address instance.
			return new HttpProxyDatacenterAccessPath(this);
		}

		/// <summary>
		/// Gets or sets the name of the datacenter from which requests will be made
		/// </summary>
		/// <value>Datacenter name</value>
		[DataMember]
		public DatacenterAddress Datacenter { get; set; }

		/// <summary>
		/// Gets or sets the proxy host/port for web requests
		/// </summary>
		/// <value>Proxy name/port</value>
		[DataMember]
		public ProxyAddress Proxy { get; set; }
	}
}
