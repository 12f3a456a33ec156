/*
 * Holds serializable switches for parsing HTML documents; by default only the closing of tags left
 * open at the end is on, and every other option is off.
 */
using System.Runtime.Serialization;
using System.Web;
using HtmlAgilityPack;

namespace CrawlerLib.Engine.Workflow.Http
{
    [DataContract]
    [System.Reflection.Obfuscation(Exclude = true)]
    public class HtmlDocumentOptions
    {
        #region Public Properties

        [DataMember]
        public bool AutoCloseTasgsOnEnd { get; set; }
        [DataMember]
        public bool CheckSyntax { get; set; }
        [DataMember]
        public bool FixNestedTags { get; set; }
        [DataMember]
        public bool RemoveComments { get; set; }
        [DataMember]
        public bool UseIdAttribute { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// The defaults are set explicitly so that a newly built instance differs from all-false
        /// only in the auto-close flag.
        /// </summary>
        public HtmlDocumentOptions()
        {
            AutoCloseTasgsOnEnd = true;
            FixNestedTags = false;
            UseIdAttribute = false;
            CheckSyntax = false;
            RemoveComments = false;
        }

        #endregion
    }
}
