namespace CrawlerLib.Engine.Workflow {
	/// <summary>
	/// Represents an workflow element that can dynamically changes its result by adding items
	/// </summary>
	/// <typeparam name="TResult">The type of the result</typeparam>
	/// <typeparam name="TItem">The item type that can be added to result</typeparam>
	public class Calculate<TResult, TItem> : CalculateResult<TResult> {
		/// <summary>
		/// Cached by SetResultInternal as the result viewed as a collection; null when the result
		/// does not implement ICollection&lt;TItem&gt;, and AddItem then throws.
		/// </summary>
		private System.Collections.Generic.ICollection<TItem> resultCollection;

		/// <summary>
		/// Cached alongside resultCollection; null unless the result implements IList&lt;TItem&gt;,
		/// which SetItem requires.
		/// </summary>
		private System.Collections.Generic.IList<TItem> resultList;

		/// <summary>
		/// Initializes an Calculate workflow element
		/// </summary>
		/// <param name="config">The behavior of the element</param>
		public Calculate(CalculateConfig<TResult, TItem> config) : base(config) {
			// The exception is recorded in ProcessingInfo before it is thrown, so the failure is
			// kept with the element's processing information as well as reaching the caller.
			if (config.StartWork == null) {
				var exception = new System.InvalidOperationException("CaclulateConfig has no StartWork handler set");
				ProcessingInfo.Exception = new ExceptionInfo(exception);
				throw exception;
			}
		}

		/// <summary>
		/// Initializes an Calculate workflow element
		/// </summary>
		/// <param name="startWork">reference to function which will be called to produce the result of the workflow element</param>
		/// <param name="awaitProcessing">Defines how the return statement is resolved</param>
		public Calculate(System.Action<Calculate<TResult, TItem>> startWork, AwaitProcessingEnum awaitProcessing = AwaitProcessingEnum.Success) : base(new CalculateConfig<TResult, TItem> {StartWork = startWork, AwaitProcessing = awaitProcessing}) {
		}

		/// <summary>
		/// Gets the <see cref="Workflow.CalculateConfig{TResult, TItem}"/> specified in the constructor.
		/// </summary>
		/// <value>The <see cref="Workflow.CalculateConfig{TResult, TItem}"/> specified in the constructor.</value>
		public new CalculateConfig<TResult, TItem> Config {
			get {
				// The cast always succeeds because the only config ever passed to the base is a
				// CalculateConfig of these type arguments.
				return (CalculateConfig<TResult, TItem>) base.Config;
			}
		}

		/// <summary>
		/// Sets the result of the element.
		/// Must only be called internally
		/// </summary>
		/// <param name="value">Result value</param>
		protected override void SetResultInternal(TResult value) {
			// Both views are refreshed on every result change, so AddItem and SetItem always act
			// on the current result and never on a replaced one.
			resultList = value as System.Collections.Generic.IList<TItem>;
			resultCollection = value as System.Collections.Generic.ICollection<TItem>;
			base.SetResultInternal(value);
		}

		/// <summary>
		/// Adds an item to the result.
		/// The result must implement <see cref="System.Collections.Generic.ICollection{TItem}"/> for working properly
		/// </summary>
		/// <param name="item">Item to add</param>
		/// <returns>Index of element in ICollection</returns>
		public int AddItem(TItem item) {
			int index;
			// Reading Count and adding happen under one lock, so concurrent callers each get a
			// distinct index; for example, with 3 items present, the next caller gets 3.
			lock (SyncRoot) {
				if (resultCollection == null) {
					throw new System.InvalidCastException("The result type does not implement ICollection<TItem>");
				}
				index = resultCollection.Count;
				resultCollection.Add(item);
			}
			return index;
		}

		/// <summary>
		/// Sets an item at the given index, growing the list with default values if needed.
		/// The result must implement <see cref="System.Collections.Generic.IList{TItem}"/> for working properly
		/// </summary>
		/// <param name="index">Index of item</param>
		/// <param name="item">Item to add</param>
		public void SetItem(int index, TItem item) {
			lock (SyncRoot) {
				if (resultList == null) {
					throw new System.InvalidCastException("The result type does not implement IList<TItem>");
				}
				// Gaps are filled with default(TItem); for example, SetItem(4, x) on a list of 2
				// first adds 3 defaults and then assigns index 4. A negative index skips the loop
				// and is passed straight to the indexer.
				while (resultList.Count <= index) {
					resultList.Add(default(TItem));
				}
				resultList[index] = item;
			}
		}

		/// <summary>
		/// Starts the execution by calling the configured StartWork handler.
		/// </summary>
		protected override void StartWork() {
			// StartWork is never null here, because the config constructor rejects a missing
			// handler.
			Config.StartWork(this);
		}
	}

	/// <summary>
	/// Represents an workflow element that can dynamically changes its result by adding items
	/// </summary>
	/// <typeparam name="TResult">The type of the result</typeparam>
	/// <typeparam name="TKey">The key type for items that can be added to an existing result</typeparam>
	/// <typeparam name="TValue">The value type for items that can be added to an existing result</typeparam>
	public class Calculate<TResult, TKey, TValue> : CalculateResult<TResult> {
		/// <summary>
		/// Null unless the current result implements IDictionary&lt;TKey, TValue&gt;; it is
		/// refreshed whenever the result is set.
		/// </summary>
		private System.Collections.Generic.IDictionary<TKey, TValue> resultDictionary;

		/// <summary>
		/// Initializes an Calculate workflow element
		/// </summary>
		/// <param name="config">The behavior of the element</param>
		public Calculate(CalculateConfig<TResult, TKey, TValue> config) : base(config) {
			// As in the list variant, the failure is recorded in ProcessingInfo before it is
			// thrown.
			if (config.StartWork == null) {
				var exception = new System.InvalidOperationException("CaclulateConfig has no StartWork handler set");
				ProcessingInfo.Exception = new ExceptionInfo(exception);
				throw exception;
			}
		}

		/// <summary>
		/// Initializes an Calculate workflow element
		/// </summary>
		/// <param name="startWork">reference to function which will be called to produce the result of the workflow element</param>
		/// <param name="awaitProcessing">Defines how the return statement is resolved</param>
		public Calculate(System.Action<Calculate<TResult, TKey, TValue>> startWork, AwaitProcessingEnum awaitProcessing = AwaitProcessingEnum.Success) : base(new CalculateConfig<TResult, TKey, TValue> {StartWork = startWork, AwaitProcessing = awaitProcessing}) {
		}

		/// <summary>
		/// Gets the <see cref="Workflow.CalculateConfig{TResult, TKey, TValue}"/> specified in the constructor.
		/// </summary>
		/// <value>The <see cref="Workflow.CalculateConfig{TResult, TKey, TValue}"/> specified in the constructor.</value>
		public new CalculateConfig<TResult, TKey, TValue> Config {
			get {
				return (CalculateConfig<TResult, TKey, TValue>) base.Config;
			}
		}

		/// <summary>
		/// Sets the result of the element.
		/// Must only be called internally
		/// </summary>
		/// <param name="value">Result value</param>
		protected override void SetResultInternal(TResult value) {
			// Keeps the dictionary view in step with each result assignment, so AddItem always
			// writes to the current result.
			resultDictionary = value as System.Collections.Generic.IDictionary<TKey, TValue>;
			base.SetResultInternal(value);
		}

		/// <summary>
		/// Adds an item to the key/value dictionary result, replacing an existing item with the same key.
		/// The result must implement <see cref="System.Collections.Generic.IDictionary{TKey, TValue}"/> for working properly
		/// </summary>
		/// <param name="key">The key of the new item in dictionary</param>
		/// <param name="value">The value of the new item in the dictionary</param>
		public void AddItem(TKey key, TValue value) {
			lock (SyncRoot) {
				if (resultDictionary == null) {
					throw new System.InvalidCastException("The result type does not implement IDictionary<TKey, TValue>");
				}
				// Removing first turns Add into a replace, so a duplicate key overwrites the old
				// value instead of throwing.
				resultDictionary.Remove(key);
				resultDictionary.Add(key, value);
			}
		}

		/// <summary>
		/// Starts the execution by calling the configured StartWork handler.
		/// </summary>
		protected override void StartWork() {
			Config.StartWork(this);
		}
	}
}
