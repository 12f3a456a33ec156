/*
 * Four exception types that the async web request raises when it rejects a download: one for going
 * over the download size limit, one for a Server header that is not allowed, and two kinds of
 * timeout. Each derives from a framework exception of a matching family (quota, HTTP, timeout), so
 * callers can catch either the specific type or its base. Every type offers the same four
 * constructors, and each one only passes its arguments to the base class.
 */
using System;

namespace CrawlerLib.Engine
{
    using System.Reflection;

    /// <summary>
    /// AsyncWebRequest throws this after a step once the running byte total is greater than
    /// MaxDownloadSize.
    /// </summary>
    [Serializable]
    [Obfuscation(Exclude = true)]
    public class MaxDownloadSizeExceededException : System.ServiceModel.QuotaExceededException
    {


        public MaxDownloadSizeExceededException()
        {
        }

        public MaxDownloadSizeExceededException(string message)
            : base(message)
        {
        }

        public MaxDownloadSizeExceededException(string message, System.Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Deserialization constructor, required by the [Serializable] pattern so an instance can
        /// be rebuilt from serialized data.
        /// </summary>
        public MaxDownloadSizeExceededException(System.Runtime.Serialization.SerializationInfo serializationInfo, System.Runtime.Serialization.StreamingContext streamingContext)
            : base(serializationInfo, streamingContext)
        {
        }
    }

    /// <summary>
    /// Thrown when the response's Server header is missing, empty or starts with none of the
    /// configured allowed names.
    /// </summary>
    [Serializable]
    [Obfuscation(Exclude = true)]
    public class NotAllowedServerHeaderException : System.Web.HttpException
    {


        public NotAllowedServerHeaderException()
        {
        }

        public NotAllowedServerHeaderException(string message)
            : base(message)
        {
        }

        public NotAllowedServerHeaderException(string message, System.Exception innerException)
            : base(message, innerException)
        {
        }

        public NotAllowedServerHeaderException(System.Runtime.Serialization.SerializationInfo serializationInfo, System.Runtime.Serialization.StreamingContext streamingContext)
            : base(serializationInfo, streamingContext)
        {
        }
    }

    /// <summary>
    /// Raised when the time since the request began exceeds OperationTimeout; this is checked after
    /// each completed step.
    /// </summary>
    [Serializable]
    [Obfuscation(Exclude = true)]
    public class OperationTimeoutException : System.TimeoutException
    {


        public OperationTimeoutException()
        {
        }

        public OperationTimeoutException(string message)
            : base(message)
        {
        }

        public OperationTimeoutException(string message, System.Exception innerException)
            : base(message, innerException)
        {
        }

        public OperationTimeoutException(System.Runtime.Serialization.SerializationInfo serializationInfo, System.Runtime.Serialization.StreamingContext streamingContext)
            : base(serializationInfo, streamingContext)
        {
        }
    }

    /// <summary>
    /// Raised once the watchdog has flagged the current async step as slower than ResponseTimeout.
    /// </summary>
    [Serializable]
    [Obfuscation(Exclude = true)]
    public class ResponseTimeoutException : System.TimeoutException
    {


        public ResponseTimeoutException()
        {
        }

        public ResponseTimeoutException(string message)
            : base(message)
        {
        }

        public ResponseTimeoutException(string message, System.Exception innerException)
            : base(message, innerException)
        {
        }

        public ResponseTimeoutException(System.Runtime.Serialization.SerializationInfo serializationInfo, System.Runtime.Serialization.StreamingContext streamingContext)
            : base(serializationInfo, streamingContext)
        {
        }
    }
}
