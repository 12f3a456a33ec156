namespace CrawlerLib.Engine
{
    using System;
    using System.Reflection;
    using System.Runtime.Serialization;

    /// <summary>
    /// Dns server address. Dns servers are used to resolve internet host names, to allow communications between internet servers
    /// </summary>
    [DataContract]
    [Obfuscation(Exclude = true)]
    public class DnsServerAddress
    {
        /// <summary>
        /// Initializes an instance of <see cref="DnsServerAddress"/>
        /// </summary>
        public DnsServerAddress()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DnsServerAddress"/> class.
        /// </summary>
        /// <param name="host">Host.</param>
        public DnsServerAddress(string host)
        {
            Host = host;
        }

        /// <summary>
        /// Host name of the dns server
        /// </summary>
        /// <value>The host.</value>
        [DataMember]
        public string Host { get; set; }

        /// <summary>
        /// Determines whether the specified <see cref="object"/> is equal to the current <see cref="object"/>.
        /// Compares the host property.
        /// </summary>
        /// <param name="obj">The <see cref="object"/> to compare with the current <see cref="object"/>.</param>
        /// <returns><c>true</c> if the specified <see cref="object"/> is equal to the current
        /// <see cref="object"/>; otherwise, <c>false</c>.</returns>
        public override bool Equals(object obj)
        {
            // Only other DnsServerAddress instances can be equal; null or another type gives
            // false.
            var addr = obj as DnsServerAddress;
            if (addr == null)
            {
                return false;
            }
            // Case-insensitive; throws NullReferenceException when this Host is null, which the
            // parameterless constructor leaves it.
            return Host.Equals(addr.Host, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Serves as a hash function for a <see cref="object"/> object.
        /// </summary>
        /// <returns>A hash code for this instance that is suitable for use in hashing algorithms and data structures such as a hash table.</returns>
        public override int GetHashCode()
        {
            // Lower-cased to stay consistent with the case-insensitive Equals, so equal hosts give
            // equal hashes.
            return Host.ToLowerInvariant().GetHashCode();
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="System.Object"/>.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="System.Object"/>.</returns>
        public override string ToString()
        {
            return "DNS: " + Host;
        }
    }
}
