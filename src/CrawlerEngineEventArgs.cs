using System;

namespace CrawlerLib.Engine
{
    /// <summary>
    /// Carries no data. It exists for event signatures.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public class CrawlerEngineEventArgs : EventArgs
    {
        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="CrawlerEngineEventArgs"/> class.
        /// </summary>
        public CrawlerEngineEventArgs()
        {
        }

        #endregion
    }
}
