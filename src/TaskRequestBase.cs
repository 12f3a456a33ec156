using System.Runtime.Serialization;
using CrawlerLib.Engine.Workflow;

namespace CrawlerLib.Engine
{
    /// <summary>
    /// Base class for a task request. Subclasses create the matching task and may extend InitTask.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    [DataContract]
    public abstract class TaskRequestBase
    {
        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="TaskRequestBase"/> class.
        /// </summary>
        protected TaskRequestBase()
        {
            // -1 marks a request that has not been numbered yet. The number is set only inside
            // this assembly.
            this.TaskNumber = -1;
            this.ProcessingInfoVerbosity = ProcessingInfoBase.VerbosityEnum.Status;
        }

        [DataMember]
        public string Context { get; set; }

        [DataMember]
        public string ContextDiscriminator { get; set; }

        [DataMember]
        public int ContextIndex { get; set; }

        /// <summary>
        /// Caller-supplied identifier, returned unchanged on the result. It must be a type the data
        /// contract serializer can handle.
        /// </summary>
        [DataMember]
        public object ExternalId { get; set; }
        [DataMember]
        public bool PerformRequestIfWorkerManagerUnavailable { get; set; }

        [DataMember]
        public ProcessingInfoBase.VerbosityEnum ProcessingInfoVerbosity { get; set; }

        /// <summary>
        /// Gets the task number.
        /// </summary>
        /// <value>
        /// The task number.
        /// </value>
        public int TaskNumber { get; internal set; }

        /// <summary>
        /// Gets or sets a value indicating whether [use worker manager].
        /// </summary>
        /// <value>
        /// <c>true</c> if [use worker manager]; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool UseWorkerManager { get; set; }

        #endregion

        #region Public Methods and Operators

        public abstract TaskBase CreateTask();

        /// <summary>
        /// Overrides should call the base method so the task keeps a link back to its request.
        /// </summary>
        public virtual void InitTask(TaskBase taskBase)
        {
            taskBase.TaskRequest = this;
        }

        #endregion
    }
}
