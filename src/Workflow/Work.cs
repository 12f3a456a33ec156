using System;
using System.Threading.Tasks;

namespace CrawlerLib.Engine.Workflow {
	/// <summary>
	/// Represents work on taskes
	/// </summary>
	[System.Reflection.Obfuscation(Exclude = true)]
	public class Work : WorkBase {
		/// <summary>
		/// The cr-lib awaiter instance which will be called while await processing
		/// </summary>
		private WorkflowElementAwaiter<Work> awaiter;

		/// <summary>
		/// Initializes a new instance of class <see cref="Work"/>
		/// </summary>
		/// <param name="task">The task to execute</param>
		/// <param name="awaitProcessing">Defines how the return statement is resolved</param>
		public Work(Task task, AwaitProcessingEnum awaitProcessing = AwaitProcessingEnum.Success) : base(new WorkConfig {AwaitProcessing = awaitProcessing}) {
			// The task is stored as given. It carries this element's CancellationToken only if the
			// caller built it with that token.
			base.SetTPLTask(tplTask: task);
		}

		/// <summary>
		/// Initializes a new instance of class <see cref="Work"/>
		/// </summary>
		/// <param name="action">The work to execute</param>
		/// <param name="awaitProcessing">Defines how the return statement is resolved</param>
		public Work(System.Action action, AwaitProcessingEnum awaitProcessing = AwaitProcessingEnum.Success) : base(new WorkConfig {AwaitProcessing = awaitProcessing}) {
			base.SetTPLTask(new Task(action: action, cancellationToken: CancellationToken));
		}

		/// <summary>
		/// Initializes a new instance of class <see cref="Work"/>
		/// </summary>
		/// <param name="action">The work to execute</param>
		/// <param name="creationOptions">Creation options how the TPL task will be created</param>
		/// <param name="awaitProcessing">Defines how the return statement is resolved</param>
		public Work(System.Action action, TaskCreationOptions creationOptions, AwaitProcessingEnum awaitProcessing = AwaitProcessingEnum.Success) : base(new WorkConfig {AwaitProcessing = awaitProcessing}) {
			// The token is passed in, so an Abort before the task starts makes it finish as
			// Canceled without running.
			base.SetTPLTask(new Task(action: action, cancellationToken: CancellationToken, creationOptions: creationOptions));
		}

		/// <summary>
		/// Initializes a new instance of class <see cref="Work"/>
		/// </summary>
		/// <param name="action">The work to execute</param>
		/// <param name="state">The state object which will be given to the action parameter</param>
		/// <param name="awaitProcessing">Defines how the return statement is resolved</param>
		public Work(System.Action<object> action, object state, AwaitProcessingEnum awaitProcessing = AwaitProcessingEnum.Success) : base(new WorkConfig {AwaitProcessing = awaitProcessing}) {
			base.SetTPLTask(new Task(action: action, state: state, cancellationToken: CancellationToken));
		}

		/// <summary>
		/// Initializes a new instance of class <see cref="Work"/>
		/// </summary>
		/// <param name="action">The work to execute</param>
		/// <param name="state">The state object which will be given to the action parameter</param>
		/// <param name="creationOptions">Creation options how the TPL task will be created</param>
		/// <param name="awaitProcessing">Defines how the return statement is resolved</param>
		public Work(System.Action<object> action, object state, TaskCreationOptions creationOptions, AwaitProcessingEnum awaitProcessing = AwaitProcessingEnum.Success) : base(new WorkConfig {AwaitProcessing = awaitProcessing}) {
			base.SetTPLTask(new Task(action: action, state: state, cancellationToken: CancellationToken, creationOptions: creationOptions));
		}

		/// <summary>
		/// Initializes a new instance of class <see cref="Work"/>
		/// </summary>
		/// <param name="action">The work to execute</param>
		/// <param name="config">The behavior of the element</param>
		public Work(System.Action action, WorkConfig config) : base(config) {
			base.SetTPLTask(new Task(action: action, cancellationToken: CancellationToken));
		}

		/// <summary>
		/// Initializes a new instance of class <see cref="Work"/>
		/// </summary>
		/// <param name="action">The work to execute</param>
		/// <param name="creationOptions">Creation options how the TPL task will be created</param>
		/// <param name="config">The behavior of the element</param>
		public Work(System.Action action, TaskCreationOptions creationOptions, WorkConfig config) : base(config) {
			base.SetTPLTask(new Task(action: action, cancellationToken: CancellationToken, creationOptions: creationOptions));
		}

		/// <summary>
		/// Initializes a new instance of class <see cref="Work"/>
		/// </summary>
		/// <param name="action">The work to execute</param>
		/// <param name="state">The state object which will be given to the action parameter</param>
		/// <param name="config">The behavior of the element</param>
		public Work(System.Action<object> action, object state, WorkConfig config) : base(config) {
			base.SetTPLTask(new Task(action: action, state: state, cancellationToken: CancellationToken));
		}

		/// <summary>
		/// Initializes a new instance of class <see cref="Work"/>
		/// </summary>
		/// <param name="action">The work to execute</param>
		/// <param name="state">The state object which will be given to the action parameter</param>
		/// <param name="creationOptions">Creation options how the TPL task will be created</param>
		/// <param name="config">The behavior of the element</param>
		public Work(System.Action<object> action, object state, TaskCreationOptions creationOptions, WorkConfig config) : base(config) {
			base.SetTPLTask(new Task(action: action, state: state, cancellationToken: CancellationToken, creationOptions: creationOptions));
		}

		/// <summary>
		/// Gets the <see cref="WorkConfig"/> specified in the constructor.
		/// </summary>
		/// <value>The <see cref="WorkConfig"/> specified in the constructor.</value>
		public new WorkConfig Config {
			get {
				// This cast is valid because every constructor passes a WorkConfig to the base.
				return (WorkConfig) base.Config;
			}
		}

		/// <summary>
		/// Gets an awaiter for the workflow element. To be called by C# compiler only.
		/// </summary>
		/// <returns>An new awaiter for this workflow element</returns>
		public WorkflowElementAwaiter<Work> GetAwaiter() {
			// Only one awaiter is allowed per element, because OnProcess resumes a single stored
			// continuation.
			if (awaiter != null) {
				throw new InvalidOperationException("awaitable workflow element has been awaited already. Don't await it multiple times, create a new one.");
			}
			awaiter = new WorkflowElementAwaiter<Work>();
			return awaiter;
		}

		/// <summary>
		/// Processes the execution result of the work
		/// must be implemented in derived classes
		/// </summary>
		protected override void OnProcess() {
			// Do not execute awaiter NOW. It cannot be ensured that the results
			// (assigned to the Task in the awaited Work) are atomically assigned to the instance of the Work.
			if (Success) {
				// The order is fixed: Successful, then Finally, then resumption of the await.
				// Callbacks therefore always run before the code after await.
				if (Config.Successful != null)
					Config.Successful(this);
				if (Config.Finally != null)
					Config.Finally(this);

				if (awaiter != null) {
					// Resume only if it is desired by the awaiter.
					if (Config.AwaitProcessing.HasFlag(AwaitProcessingEnum.Success)) {
						awaiter.ExecuteContinuation(this);
					}
				}
			}
			else {
				// Failed runs before Finally, and both run before any resumption.
				if (Config.Failed != null)
					Config.Failed(this);
				if (Config.Finally != null)
					Config.Finally(this);

				if (awaiter != null) {
					// Resume only if it is desired by the awaiter.
					if (Config.AwaitProcessing.HasFlag(AwaitProcessingEnum.Failed)) {
						awaiter.ExecuteContinuation(this);
					}
				}
			}
		}
	}
}
