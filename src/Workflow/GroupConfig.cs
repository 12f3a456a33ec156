namespace CrawlerLib.Engine.Workflow
{
    using System;
    using System.Reflection;

    /// <summary>
    /// Container for configuration values of a Group
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class GroupConfig
    {
        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupConfig"/> class.
        /// </summary>
        public GroupConfig()
        {
            // Default matches the Group constructor default, so an awaiter resumes after a
            // successful run.
            AwaitProcessing = AwaitProcessingEnum.Success;
        }

        #endregion

        /// <summary>
        /// Defines the causes that activates the continuation of the awaiting task (if the group is awaited at all, and if so by means an awaitable task
        /// which is owned by the same task the group is placed in)
        /// See also <see cref="IAwaitable"/>
        /// </summary>
        /// <value>The await processing.</value>
        public AwaitProcessingEnum AwaitProcessing { get; set; }

        /// <summary>
        /// Gets or sets the begin child processing handler.
        /// </summary>
        /// <value>The begin child processing handler.</value>
        public Action<Group, IWorkflowChild, bool> BeginChildProcessing { get; set; }

        /// <summary>
        /// Gets or sets the end child processing handler.
        /// </summary>
        /// <value>The end child processing.</value>
        public Action<Group, IWorkflowChild, bool> EndChildProcessing { get; set; }

        /// <summary>
        /// Gets or sets the failed group handler.
        /// </summary>
        /// <value>The failed handler.</value>
        public Action<Group> Failed { get; set; }

        /// <summary>
        /// Gets or sets the finally group handler.
        /// </summary>
        /// <value>The finally handler.</value>
        public Action<Group> Finally { get; set; }

        /// <summary>
        /// Gets or sets the start work handler.
        /// </summary>
        /// <value>The start work handler.</value>
        public Action<Group> StartWork { get; set; }

        /// <summary>
        /// Gets or sets the successful handler.
        /// </summary>
        /// <value>The successful handler</value>
        public Action<Group> Successful { get; set; }
    }
}
