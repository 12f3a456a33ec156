/*
 * Empty data-contract base returned by GetOperationsInfo; subclasses such as
 * AsyncOperationProcessorInfo carry the fields.
 */
using System.Runtime.Serialization;

namespace CrawlerLib.Engine.OperationProcessor {
	[DataContract]
	[System.Reflection.Obfuscation(Exclude = true)]
	public class OperationProcessorOperationsInfoBase {
		public OperationProcessorOperationsInfoBase() {
		}
	}
}
