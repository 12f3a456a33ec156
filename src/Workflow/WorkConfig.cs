namespace CrawlerLib.Engine.Workflow {
	/// <summary>
	/// Provides base properties for configuring <see cref="WorkBase"/> workflow elements
	/// </summary>
	[System.Reflection.Obfuscation(Exclude = true)]
	public class WorkConfigBase {
		/// <summary>
		/// Intializes new instance of class <see cref="WorkConfigBase"/>.
		/// </summary>
		protected WorkConfigBase() {
			// By default, await resumes only after success; a failed element leaves the awaiting
			// code suspended unless the Failed flag is set.
			this.AwaitProcessing = AwaitProcessingEnum.Success;
		}

		/// <summary>
		/// Gets or sets the expected result(s) for this operation to be able to return from an await statement
		/// </summary>
		/// <value>Awaiter result flags</value>
		public AwaitProcessingEnum AwaitProcessing { get; set; }
	}

	/// <summary>
	/// Provides properties for configuring <see cref="Work"/> workflow elements
	/// </summary>
	[System.Reflection.Obfuscation(Exclude = true)]
	public class WorkConfig : WorkConfigBase {
		/// <summary>
		/// Initializes new instance of class <see cref="WorkConfig"/>
		/// </summary>
		public WorkConfig() : base() {
		}

		/// <summary>
		/// Gets or sets a function to call when the work has been finished without success
		/// </summary>
		/// <value>The function to call</value>
		public System.Action<Work> Failed { get; set; }

		/// <summary>
		/// Gets or sets a function to call when the work has been finished with or without success
		/// </summary>
		/// <value>The function to call</value>
		public System.Action<Work> Finally { get; set; }

		/// <summary>
		/// Gets or sets a function to call when the work has been finished successfully
		/// </summary>
		/// <value>The function to call</value>
		public System.Action<Work> Successful { get; set; }
	}

	/// <summary>
	/// Provides properties for configuring the generic <see cref="Work"/> workflow elements
	/// </summary>
	/// <typeparam name="TResult">Type of the result</typeparam>
	[System.Reflection.Obfuscation(Exclude = true)]
	public class WorkConfig<TResult> : WorkConfigBase {
		/// <summary>
		/// Initializes new instance of class <see cref="WorkConfig"/>
		/// </summary>
		public WorkConfig() : base() {
		}

		/// <summary>
		/// Gets or sets a function to call when the work has been finished without success
		/// </summary>
		/// <value>The function to call</value>
		public System.Action<Work<TResult>> Failed { get; set; }

		/// <summary>
		/// Gets or sets a function to call when the work has been finished with or without success
		/// </summary>
		/// <value>The function to call</value>
		public System.Action<Work<TResult>> Finally { get; set; }

		/// <summary>
		/// Gets or sets a function to call when the work has been finished successfully
		/// </summary>
		/// <value>The function to call</value>
		public System.Action<Work<TResult>> Successful { get; set; }
	}
}
