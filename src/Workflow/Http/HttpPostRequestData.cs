namespace CrawlerLib.Engine.Workflow.Http
{
    using System.Reflection;
    using System.Runtime.Serialization;

    /// <summary>
    /// Http post request data.
    /// </summary>
    [Obfuscation(Exclude = true)]
    [DataContract]
    public class HttpPostRequestData
    {
        #region Public Properties

        /// <summary>
        /// Content type.
        /// </summary>
        [field: DataMember]
        public string ContentType { get; set; }

        /// <summary>
        /// Data.
        /// </summary>
        [field: DataMember]
        public byte[] Data { get; set; }

        #endregion
    }
}
