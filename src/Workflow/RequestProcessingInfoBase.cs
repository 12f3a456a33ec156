using System.Runtime.Serialization;

namespace CrawlerLib.Engine.Workflow {
	/// <summary>
	/// Provides properties that contains information about the result of a web request
	/// </summary>
	[DataContract]
	[System.Reflection.Obfuscation(Exclude = true)]
	public class RequestProcessingInfoBase : ProcessingInfoBase {
	}
}
