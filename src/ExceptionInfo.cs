/*
 * Flattens exceptions and their inner-exception chains into parallel arrays of type names,
 * messages and stack traces that serialize as a data contract, with the newest chain first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Runtime.Serialization;

namespace CrawlerLib.Engine
{
    [System.Reflection.Obfuscation(Exclude = true)]
    [DataContract]
    public class ExceptionInfo 
    {
        [DataMember]
        public int ExceptionCount { get; set; }

        [DataMember]
        public string[] ExceptionMessages { get; set; }

        [DataMember]
        public string[] ExceptionTypes { get; set; }

        [DataMember]
        public string[] StackTrace { get; set; }

        /// <summary>
        /// Reads index 0, the outermost exception of the latest Add, so at least one exception must
        /// have been recorded.
        /// </summary>
        public override string ToString()
        {
            return ExceptionTypes[0] + ": " + ExceptionMessages[0];
        }

        /// <summary>
        /// Walks the chain from outer to inner, then appends the entries already stored, so each
        /// call prepends its chain. After Add(A with inner B) then Add(C), the types are C, A, B
        /// and ExceptionCount is 3, which counts entries rather than calls. A null argument adds
        /// nothing.
        /// </summary>
        public void Add(Exception exception)
        {
            var types = new List<string>();

            var messages = new List<string>();

            var stackTraces = new List<string>();

            while (exception != null)
            {
                types.Add(exception.GetType().Name);
                messages.Add(exception.Message);
                stackTraces.Add(exception.StackTrace);

                exception = exception.InnerException;
            }

            if (ExceptionTypes != null)
            {
                types.AddRange(ExceptionTypes);
            }

            if (ExceptionMessages != null)
            {
                messages.AddRange(ExceptionMessages);
            }

            if (StackTrace != null)
            {
                stackTraces.AddRange(StackTrace);
            }

            ExceptionCount = types.Count;
            ExceptionTypes = types.ToArray();
            ExceptionMessages = messages.ToArray();
            StackTrace = stackTraces.ToArray();
        }

        public ExceptionInfo()
        {
        }

        public ExceptionInfo(Exception e)
        {
            Add(e);
        }
    }
}
