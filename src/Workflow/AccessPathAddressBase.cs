using System;
using System.Runtime.Serialization;

namespace CrawlerLib.Engine.Workflow {
	/// <summary>
	/// Provides an abstract base class for concrete implementations of access path addresses in an unreliable manner.
	/// </summary>
	[DataContract]
	[System.Reflection.Obfuscation(Exclude = true)]
	public abstract class AccessPathAddressBase {
		/// <summary>
		/// Gets or sets the last time this specific address has been successfully used
		/// </summary>
		/// <value>Time of last success; DateTime.MinValue if no successfull use</value>
		[DataMember]
		public DateTime LastSuccess { get; set; }

		/// <summary>
		/// Gets or sets the last time this specific address has been used
		/// </summary>
		/// <value>Time of last use; DateTime.MinValue if never used</value>
		[DataMember]
		public DateTime LastUse { get; set; }

		/// <summary>
		/// Creates an instance of an concrete access path object for this address
		/// </summary>
		/// <returns>The concrete instance</returns>
		public abstract AccessPathBase CreateAccessPath();
	}
}
