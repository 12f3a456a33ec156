using System;
using System.Runtime.Serialization;
using CrawlerLib.Engine.Workflow;
using CrawlerLib.Engine.Workflow.Http;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;
using CrawlerLib.Engine.OperationCost;

namespace CrawlerLib.Engine
{
    /// <summary>
    /// Base class for a task result. It holds the outcome, timings, costs and per-child processing
    /// infos.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    [DataContract]
    public abstract class TaskResultBase
    {
        #region Public Properties

        /// <summary>
        /// Gets the context.
        /// </summary>
        /// <value>
        /// The context.
        /// </value>
        [DataMember]
        public string Context { get; internal set; }

        [DataMember]
        public string ContextDiscriminator { get; internal set; }

        [DataMember]
        public int ContextIndex { get; internal set; }

        /// <summary>
        /// Gets or sets the external id.
        /// </summary>
        /// <value>
        /// The external id.
        /// </value>
        [DataMember]
        public object ExternalId { get; set; }

        /// <summary>
        /// Gets or sets the fatal exception.
        /// </summary>
        /// <value>
        /// The fatal exception.
        /// </value>
        [DataMember]
        public ExceptionInfo FatalException { get; set; }

        /// <summary>
        /// Gets or sets the operation costs.
        /// </summary>
        /// <value>
        /// The operation costs.
        /// </value>
        [DataMember]
        public OperationCostCollection OperationCosts { get; set; }

        /// <summary>
        /// Gets or sets the processing infos.
        /// </summary>
        /// <value>
        /// The processing infos.
        /// </value>
        [DataMember]
        public ProcessingInfoBase[] ProcessingInfos { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="TaskResultBase"/> is success.
        /// </summary>
        /// <value>
        ///   <c>true</c> if success; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool Success { get; set; }

        /// <summary>
        /// Gets the task duration.
        /// </summary>
        /// <value>
        /// The task duration.
        /// </value>
        public TimeSpan TaskDuration
        {
            get
            {
                // Meaningful only once both timestamps are set. Otherwise the result can be
                // negative or span from DateTime.MinValue.
                return this.TaskEnd - this.TaskStart;
            }
        }

        [DataMember]
        public DateTime TaskEnd { get; set; }

        /// <summary>
        /// Gets the task number.
        /// </summary>
        /// <value>
        /// The task number.
        /// </value>
        [DataMember]
        public int TaskNumber { get; internal set; }
#region Public Methods and Operators

        /// <summary>
        /// Gets or sets the task start.
        /// </summary>
        /// <value>
        /// The task start.
        /// </value>
        [DataMember]
        public DateTime TaskStart { get; set; }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            if (this.FatalException != null)
            {
                // The outermost exception of the first chain added is reported, so ExceptionInfo
                // arrays must not be empty.
                return String.Format("{0} #{1} Fatal Error {2}: {3}", this.GetType().Name, this.TaskNumber, this.FatalException.ExceptionTypes[0], this.FatalException.ExceptionMessages[0]);
            }

            // -1 is used only while ProcessingInfos is null, and in that case it is never printed.
            var processingInfosLength = -1;
            var successCounter = 0;
            var failCounter = 0;

            if (this.ProcessingInfos != null)
            {
                processingInfosLength = this.ProcessingInfos.Length;

                foreach (var info in this.ProcessingInfos)
                {
                    if (info.Success)
                    {
                        successCounter++;
                    }
                    else
                    {
                        failCounter++;
                    }
                }
            }

            if (this.Success)
            {
                if (this.ProcessingInfos != null)
                {
                    return String.Format("{0} #{1} Successful with {2} Workflow Children ({3} Successful - {4} Failed) in {5} mS", this.GetType().Name, this.TaskNumber, processingInfosLength, successCounter, failCounter, this.TaskDuration.TotalMilliseconds);
                }
                else
                {
                    // Unlike the other success message, this one omits the task number.
                    return String.Format("{0} Successful in {1} mS", this.GetType().Name, this.TaskDuration.TotalMilliseconds);
                }
            }
            else
            {
                if (this.ProcessingInfos != null)
                {
                    return String.Format("{0} Failed with {1} Workflow Children ({2} Successful - {3} Failed) in {4} mS", this.GetType().Name, processingInfosLength, successCounter, failCounter, this.TaskDuration.TotalMilliseconds);
                }
                else
                {
                    return String.Format("{0} Failed in {1} mS", this.GetType().Name, this.TaskDuration.TotalMilliseconds);
                }
            }
        }

        #endregion

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="TaskResultBase"/> class.
        /// </summary>
        public TaskResultBase()
        {
            // Costs start as an empty collection so they can be added without a null check.
            // Deserializing with the data contract serializer skips constructors, so it can leave
            // this null.
            this.OperationCosts = new OperationCostCollection();
        }

        #endregion
    }
}
