using System.Net;

namespace CrawlerLib.Engine.Workflow.Http {
	/// <summary>
	/// Provides an <see cref="AccessPathBase"/> for the use of <see cref="IUnreliableAccessPoint"/> in conjunction with <see cref="ProxySelector"/>
	/// </summary>
	[System.Reflection.Obfuscation(Exclude = true)]
	public class HttpProxyDatacenterAccessPath : AccessPathBase {
		/// <summary>
		/// Initializes a new instance of class <see cref="HttpProxyDatacenterAccessPath"/>
		/// </summary>
		/// <param name="address">The address that identifies this access path</param>
		protected internal HttpProxyDatacenterAccessPath(HttpProxyDatacenterAccessAddress address) : base(address) {
		}

		/// <summary>
		/// Gets the <see cref="HttpProxyDatacenterAccessAddress"/> that has been specified on the creation of this instance
		/// </summary>
		/// <value>The address</value>
		public new HttpProxyDatacenterAccessAddress Address {
			get {
				// This cast holds because the only constructor takes an
				// HttpProxyDatacenterAccessAddress.
				return (HttpProxyDatacenterAccessAddress) base.Address;
			}
		}

		/// <summary>
		/// Gets a value indicating whether this access path has been initialized with a value for the Datacenter-property
		/// </summary>
		/// <value>true if there is a datacenter; otherwise false</value>
		public bool HasDatacenter {
			get {
				return Address.Datacenter != null;
			}
		}

		/// <summary>
		/// Gets a value indicating whether this access path has been initialized with a value for the Proxy-property
		/// </summary>
		/// <value>true if there is a Proxy; otherwise false</value>
		public bool HasProxy {
			get {
				return Address.Proxy != null;
			}
		}

		/// <summary>
		/// Creates an instance of NET-BCL class <see cref="WebProxy"/> for this address
		/// </summary>
		/// <returns>The web proxy for the proxy host/port of this address</returns>
		public WebProxy GetWebProxy() {
			// This requires HasProxy; with a null Proxy it throws a NullReferenceException.
			// BypassProxyOnLocal is false, so local hosts are also sent through the proxy.
			return new WebProxy(Address.Proxy.Host, Address.Proxy.Port) {BypassProxyOnLocal = false};
		}
	}
}
