/*
 * Abstract processor base that leaves GetOperationsInfo, Start and Stop to subclasses and stores
 * SingletonIndex through an explicit implementation, reachable only via IOperationProcessor.
 */
namespace CrawlerLib.Engine.OperationProcessor {
	[System.Reflection.Obfuscation(Exclude = true)]
	public abstract class OperationProcessorBase: IOperationProcessor {
		#region IOperationProcessor implementation
		int IOperationProcessor.SingletonIndex {
			get;
			set;
		}
		#endregion

		#region IOperationProcessor implementation
		public abstract OperationProcessorOperationsInfoBase GetOperationsInfo();

		public abstract void Start();
		public abstract void Stop();
		#endregion
	}
}
