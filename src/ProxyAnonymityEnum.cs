using System.Runtime.Serialization;
using System.Reflection;
using CrawlerLib.Engine.Limiter;
using CrawlerLib.Engine.OperationCost;
using CrawlerLib.Engine.Workflow;
using System;

namespace CrawlerLib.Engine
{
    #region Using Directives

    #endregion

    /// <summary>
    /// Enum, signalising how good the proxy hides its original ip
    /// </summary>
    [DataContract]
    [Obfuscation(Exclude = true)]
    public enum ProxyAnonymityEnum
    {
        /// <summary>
        /// Default value, zero.
        /// </summary>
        [EnumMember]
        Unknown,

        [EnumMember]
        Visible,

        [EnumMember]
        Hidden,

        [EnumMember]
        Anonymous,
    }

}
