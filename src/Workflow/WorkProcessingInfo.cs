using System.Runtime.Serialization;

namespace CrawlerLib.Engine.Workflow {
	/// <summary>
	/// Provides properties that contains information about the result of the workflow element
	/// </summary>
	[DataContract]
	[System.Reflection.Obfuscation(Exclude = true)]
	public class WorkProcessingInfo : ProcessingInfoBase {
	}
}
