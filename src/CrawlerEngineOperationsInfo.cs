using System;
using System.Runtime.Serialization;
using CrawlerLib.Engine.OperationProcessor;

namespace CrawlerLib.Engine
{
    /// <summary>
    /// A snapshot of the engine's queues, serialized for status reporting.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    [DataContract]
    public class CrawlerEngineOperationsInfo
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the additional processing waiting tasks.
        /// </summary>
        /// <value>
        /// The additional processing waiting tasks.
        /// </value>
        [DataMember]
        public int AdditionalProcessingWaitingTasks { get; set; }

        /// <summary>
        /// Gets or sets the finished tasks.
        /// </summary>
        /// <value>
        /// The finished tasks.
        /// </value>
        [DataMember]
        public int FinishedTasks { get; set; }

        [DataMember]
        public DateTime Timestamp { get; set; }

        [DataMember]
        public AccessPathManagerOperationsInfo[] UnreliableAccessPathManagerOperationsInfos { get; set; }

        [DataMember]
        public int WaitingTasks { get; set; }

        /// <summary>
        /// Gets or sets the waiting workflow children for processing.
        /// </summary>
        /// <value>
        /// The waiting workflow children for processing.
        /// </value>
        [DataMember]
        public int WaitingWorkflowChildrenForProcessing { get; set; }


        [DataMember]
        public OperationProcessorOperationsInfoBase[] OperationProcessorOperationsInfos { get; set; }


        /// <summary>
        /// Gets or sets the working tasks.
        /// </summary>
        /// <value>
        /// The working tasks.
        /// </value>
        [DataMember]
        public int WorkingTasks { get; set; }

        #endregion

        #region Public Methods and Operators

        public override string ToString()
        {
            var result = "Crawler Engine Operations Info:\n";
            result += "Waiting Tasks: " + this.WaitingTasks + "\n";
            result += "Working Tasks: " + this.WorkingTasks + "\n";
            result += "Finished Tasks: " + this.FinishedTasks + "\n";
            result += "Waiting Tasks for Additional Processing: " + this.AdditionalProcessingWaitingTasks + "\n";
            result += "Waiting Requests for Processing: " + this.WaitingWorkflowChildrenForProcessing + "\n";

            // Both arrays must be set before ToString is called. A null array throws.
            foreach (var operationsInfo in this.UnreliableAccessPathManagerOperationsInfos)
            {
                result += operationsInfo;
            }

            foreach (var operationsInfo in this.OperationProcessorOperationsInfos)
            {
                result += operationsInfo;
            }

            return result;
        }

        #endregion
        
        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="CrawlerEngineOperationsInfo"/> class.
        /// </summary>
        public CrawlerEngineOperationsInfo()
        {

        }

        #endregion
    }
}
