/*
 * Base for processor configs. SetParameters lower-cases each key with the invariant culture and
 * passes it to SetParameter, whose default throws KeyNotFoundException, so subclasses override
 * SetParameter to accept their own lower-case keys.
 */
using System;
using System.Collections.Generic;

namespace CrawlerLib.Engine.OperationProcessor {
	[System.Reflection.Obfuscation(Exclude = true)]
	public abstract class OperationProcessorConfigBase: IOperationProcessorConfig {
		#region IOperationProcessorConfig implementation
		public abstract Type GetProcessorType();

		public virtual void SetParameter(string key, string value) {
			throw new KeyNotFoundException("No parameter for key " + key);
		}

		public void SetParameters(IEnumerable<KeyValuePair<string, string>> parameters) {
			foreach (KeyValuePair<string, string> kvp in parameters) {
				this.SetParameter(kvp.Key.ToLowerInvariant(), kvp.Value);
			}
		}
		#endregion
	}
}
