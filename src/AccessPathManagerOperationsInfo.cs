using System;
using System.Runtime.Serialization;

namespace CrawlerLib.Engine
{
    /// <summary>
    /// Use and queue counts for one access path manager.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    [DataContract]
    public class AccessPathManagerOperationsInfo
    {
        /// <summary>
        /// Gets or sets the name of the manager.
        /// </summary>
        /// <value>
        /// The name of the manager.
        /// </value>
        [DataMember]
        public string ManagerName { get; set; }

        /// <summary>
        /// Gets or sets the new unreliable access paths.
        /// </summary>
        /// <value>
        /// The new unreliable access paths.
        /// </value>
        [DataMember]
        public int NewUnreliableAccessPaths { get; set; }

        /// <summary>
        /// Gets the total access paths.
        /// </summary>
        /// <value>
        /// The total access paths.
        /// </value>
        public int TotalAccessPaths
        {
            // Adds the new paths to every queue bucket. UnreliableAccessPathsInQueue must not be
            // null.
            get
            {
                var answer = this.NewUnreliableAccessPaths;

                foreach (var accessPathsInQueue in this.UnreliableAccessPathsInQueue)
                {
                    answer += accessPathsInQueue;
                }

                return answer;
            }
        }
        /// <summary>
        /// Gets or sets the total uses failed.
        /// </summary>
        /// <value>
        /// The total uses failed.
        /// </value>
        [DataMember]
        public long TotalUsesFailed { get; set; }

        /// <summary>
        /// Gets or sets the total uses success.
        /// </summary>
        /// <value>
        /// The total uses success.
        /// </value>
        [DataMember]
        public long TotalUsesSuccess { get; set; }

        /// <summary>
        /// Gets or sets the unreliable access paths in queue.
        /// </summary>
        /// <value>
        /// The unreliable access paths in queue.
        /// </value>
        [DataMember]
        public int[] UnreliableAccessPathsInQueue { get; set; }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            var result = "Manager "+this.ManagerName;
            result += " S/F: " + this.TotalUsesSuccess + "/" + this.TotalUsesFailed + "\n";


            result += " ("+this.NewUnreliableAccessPaths+") ";

            for (var i = 0; i < this.UnreliableAccessPathsInQueue.Length; i++)
            {
                var n = this.UnreliableAccessPathsInQueue[i];

                result += " " + n;

                // Separators go after the items at indexes Length/3 and Length/3*2, splitting the
                // list into about three groups. For example, with 9 items they follow indexes 3
                // and 6. With fewer than 3 items both indexes are 0, so " |  | " follows the first
                // item.
                if (i == this.UnreliableAccessPathsInQueue.Length/3 || i == this.UnreliableAccessPathsInQueue.Length/3*2)
                {
                    result += " | ";
                }
            }

            result += "\n";

            return result;
        }
    }
}
