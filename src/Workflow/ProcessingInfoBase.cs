/*
 * Serializable status record for one workflow element: success, start and completion flags,
 * processing time, an optional exception, and indexes that link it to its predecessor and parent.
 * ToString turns these fields into a one-line debug summary.
 */
using System;

namespace CrawlerLib.Engine.Workflow
{
    using System.Runtime.Serialization;

    [System.Reflection.Obfuscation(Exclude = true)]
    [System.Runtime.Serialization.DataContractAttribute()]
    public class ProcessingInfoBase : ISuccessProperty
    {
        [System.Runtime.Serialization.DataContractAttribute()]
        public enum VerbosityEnum
        {
            [System.Runtime.Serialization.EnumMember()]
            None,

            [System.Runtime.Serialization.EnumMember()]
            Status,

            [System.Runtime.Serialization.EnumMember()]
            Data
        }

        #region Debug information

        public override string ToString()
        {
            string exceptionInfo = string.Empty;
            if(this.Exception != null)
            {
                exceptionInfo = " Exception: " + this.Exception;
            }

            string state;
            // The state comes from two flags: started and complete is Finished, started only is
            // Running, complete but never started is Aborted, and neither is Created.
            if(this.IsStarted)
            {
                if(this.IsComplete)
                {
                    state = "Finished";
                }
                else
                {
                    state = "Running";
                }
            }
            else
            {
                if(this.IsComplete)
                {
                    state = "Aborted";
                }
                else
                {
                    state = "Created";
                }
            }

            // Example: a started, complete, successful element with 12.5 ms, PredecessorIndex 3,
            // ParentIndex 1 and no exception gives "Finished Success: Processing 12.5ms [3⇒] [1⇑]
            // " with a trailing space. Both indexes default to 0, so the brackets disappear only
            // for negative values.
            return string.Format(
                "{0} {1}: Processing {2}ms{3}{4} {5}",
                state,
                this.Success ? "Success" : "Failure",
                this.ProcessingTime.TotalMilliseconds,
                this.PredecessorIndex >= 0 ? string.Format(" [{0}⇒]", this.PredecessorIndex)
                    : string.Empty,
                this.ParentIndex >= 0 ? string.Format(" [{0}⇑]", this.ParentIndex)
                    : string.Empty,
                exceptionInfo
            );
        }

        #endregion Debug information

        [System.Runtime.Serialization.DataMemberAttribute()]
        public ExceptionInfo Exception { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public VerbosityEnum InfoVerbosity { get; set; }

        /// <summary>
        /// Both flags can be set only from inside this assembly.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsComplete { get; internal set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsStarted { get; internal set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int ParentIndex { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int PredecessorIndex { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public TimeSpan ProcessingTime { get; internal set; }

        /// <summary>
        /// Defaults to false; Limit's constructor sets it true once validation passes.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool Success { get; set; }
    }
}
