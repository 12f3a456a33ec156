/*
 * A plain exception type that adds no state; each constructor forwards to the matching Exception
 * constructor.
 */
using System;
using System.Runtime.Serialization;

namespace CrawlerLib.Engine
{
    [Serializable]
    [System.Reflection.Obfuscation(Exclude = true)]
    public class MaxCostsExceededException : Exception
    {
        public MaxCostsExceededException() 
        {
        }

        public MaxCostsExceededException(string message) 
            : base(message)
        {
        }

        public MaxCostsExceededException(string message, Exception innerException) 
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Used when a serialized instance is deserialized; it restores the base Exception fields.
        /// </summary>
        public MaxCostsExceededException(SerializationInfo serializationInfo, StreamingContext streamingContext) 
            : base(serializationInfo, streamingContext)
        {
        }
    }
}
