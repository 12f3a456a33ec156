/*
 * Snapshot types that describe the async processor's load: overall new and waiting request counts
 * plus one record per worker, all marked for DataContract serialization so they can be sent out of
 * process. ToString on the outer type joins the counts and each worker's one-line summary into a
 * multi-line text report.
 */
namespace CrawlerLib.Engine.OperationProcessor.Async
{
    using System;
    using System.Reflection;
    using System.Runtime.Serialization;

    [DataContract]
    [Obfuscation(Exclude = true)]
    public class AsyncOperationProcessorInfo : OperationProcessorOperationsInfoBase
    {
        public override string ToString()
        {
            string state = string.Empty;
            
            // Labels are left-padded so the colons line up in the report.
            state += "         NewRequests: " + this.NewRequests + "\n";
            state += "     WaitingRequests: " + this.WaitingRequests + "\n";

            // WorkerInfos must be assigned before ToString is called, because the loop reads it
            // without a null check; each worker line already ends in a newline.
            foreach (var w in this.WorkerInfos)
            {
                state += w.ToString();
            }

            return state;
        }

        [DataMember]
        public int NewRequests { get; set; }

        [DataMember]
        public int WaitingRequests { get; set; }

        [DataMember]
        public AsyncOperationProcessorWorkerInfo[] WorkerInfos { get; set; }
    }

    [DataContract]
    [Obfuscation(Exclude = true)]
    public class AsyncOperationProcessorWorkerInfo
    {
        public override string ToString()
        {
            string state = string.Empty;
            // Short labels map to properties in order: OP is the processed total, N new, W
            // waiting, A async and SH short, then TW, TPO, TPW and TSN for the four accumulated
            // time totals.
            state += "W#" + this.Index
                    + " OP: " + this.TotalProcessedOperations
                    + " N: " + this.NewOperations
                    + " W: " + this.WaitingOperations
                    + " A: " + this.AsyncOperations
                    + " SH:" + this.ShortOperations
                    + " | TW: " + this.TotalTimeWaiting
                    + " TPO: " + this.TotalTimeProcessingOperations
                    + " TPW: " + this.TotalTimeProcessingWatchdog
                    + " TSN: " + this.TotalTimeStartingNew
                    + "\n";

            return state;
        }

        [DataMember]
        public int AsyncOperations { get; set; }

        [DataMember]
        public int Index { get; set; }

        [DataMember]
        public int NewOperations { get; set; }

        [DataMember]
        public int ShortOperations { get; set; }

        [DataMember]
        public long TotalProcessedOperations { get; set; }

        [DataMember]
        public long TotalTimeProcessingOperations { get; set; }

        [DataMember]
        public long TotalTimeProcessingWatchdog { get; set; }

        [DataMember]
        public long TotalTimeStartingNew { get; set; }

        [DataMember]
        public long TotalTimeWaiting { get; set; }

        [DataMember]
        public int WaitingOperations { get; set; }
    }

    [Obfuscation(Exclude = true)]
    public class AsyncWaitingOperationInfo
    {
        /// <summary>
        /// Not a DataContract type; ToString prints the TimeSpan in its default format, for example
        /// 'R: 00:00:01.5000000'.
        /// </summary>
        public TimeSpan ElapsedTime;

        public override string ToString()
        {
            return "R: " + this.ElapsedTime;
        }
    }
}
