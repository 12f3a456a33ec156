namespace CrawlerLib.Engine
{
    using System;
    using System.Reflection;
    using System.Runtime.Serialization;

    /// <summary>
    /// Datacenter address
    /// </summary>
    [Obfuscation(Exclude = true)]
    [DataContract]
    public class DatacenterAddress
    {
        /// <summary>
        /// Initializes an instance of the <see cref="DatacenterAddress"/> class.
        /// </summary>
        /// <param name="host">Host.</param>
        public DatacenterAddress(string host)
        {
            Host = host;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DatacenterAddress"/> class.
        /// </summary>
        public DatacenterAddress()
        {
            // Empty rather than null so Equals and GetHashCode do not throw on a default instance.
            Host = string.Empty;
        }

        /// <summary>
        /// Host name of the datacenter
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
            var address = obj as DatacenterAddress;
            if (address == null)
            {
                return false;
            }
            // Case-insensitive host comparison; a null Host set later would still throw here.
            return Host.Equals(address.Host, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Serves as a hash function for a <see cref="object"/> object.
        /// </summary>
        /// <returns>A hash code for this instance that is suitable for use in hashing algorithms and data structures such as a hash table.</returns>
        public override int GetHashCode()
        {
            // Lower-cased to match the case-insensitive Equals.
            return Host.ToLowerInvariant().GetHashCode();
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="System.Object"/>.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="System.Object"/>.</returns>
        public override string ToString()
        {
            return Host;
        }
    }
}
