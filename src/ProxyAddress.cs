namespace CrawlerLib.Engine
{
    using System;
    using System.Reflection;
    using System.Runtime.Serialization;

    /// <summary>
    /// One of the proxies, to be set in EngineSettings.ProxySetNames
    /// </summary>
    [Obfuscation(Exclude = true)]
    [DataContract]
    public class ProxyAddress
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProxyAddress"/> class.
        /// </summary>
        /// <param name="host">Host.</param>
        /// <param name="port">Port.</param>
        public ProxyAddress(string host, int port)
        {
            Host = host;
            Port = port;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProxyAddress"/> class.
        /// </summary>
        public ProxyAddress()
        {
            // Defaults give a usable local proxy; a non-null Host keeps Equals and GetHashCode
            // from throwing.
            Port = 8080;
            Host = "localhost";
        }

        /// <summary>
        /// Host name of the proxy
        /// </summary>
        /// <value>The host.</value>
        [DataMember]
        public string Host { get; set; }

        /// <summary>
        /// Port at the proxy server
        /// </summary>
        /// <value>The port.</value>
        [DataMember]
        public int Port { get; set; }

        /// <summary>
        /// Determines whether the specified <see cref="object"/> is equal to the current <see cref="object"/>.
        /// Compares the host property only!
        /// </summary>
        /// <param name="obj">The <see cref="object"/> to compare with the current <see cref="object"/>.</param>
        /// <returns><c>true</c> if the specified <see cref="object"/> is equal to the current
        /// <see cref="object"/>; otherwise, <c>false</c>.</returns>
        public override bool Equals(object obj)
        {
            var address = obj as ProxyAddress;
            if (address == null)
            {
                return false;
            }
            // Port is ignored: two addresses on one host but different ports are equal and collide
            // in sets and dictionaries.
            return Host.Equals(address.Host, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Serves as a hash function for a <see cref="object"/> object.
        /// </summary>
        /// <returns>A hash code for this instance that is suitable for use in hashing algorithms and data structures such as a hash table.</returns>
        public override int GetHashCode()
        {
            // Hash uses the host only, matching Equals; different ports of one host share a hash.
            return Host.ToLowerInvariant().GetHashCode();
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="System.Object"/>.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="System.Object"/>.</returns>
        public override string ToString()
        {
            return Host + ":" + Port;
        }
    }
}
