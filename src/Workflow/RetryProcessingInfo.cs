using System.Runtime.Serialization;

namespace CrawlerLib.Engine.Workflow {
	/// <summary>
	/// Provides properties that contains information about the result of the workflow element
	/// </summary>
	[DataContract]
	[System.Reflection.Obfuscation(Exclude = true)]
	public class RetryProcessingInfo : ProcessingInfoBase {
		/// <summary>
		/// Gets a string that represents the current object.
		/// </summary>
		/// <returns>
		/// A string that represents the current object.
		/// </returns>
		public override string ToString() {
			// The prefix identifies the element kind in the shared base text.
			return "Retry " + base.ToString();
		}

		/// <summary>
		/// Gets a value indicating how often the child workflow element has retried
		/// </summary>
		/// <value>The current retry count</value>
		[DataMember]
		public int RetryCount { get; internal set; }
	}
}
