/*
 * Base for limiter settings: holds the limiter name and builds the matching limiter by reflection
 * from the type that a subclass reports.
 */
namespace CrawlerLib.Engine.Limiter
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Reflection;

    #endregion Using Directives

    /**************************************************************************/

    [Obfuscation(Exclude = true)]
    public abstract class LimiterConfigBase : ILimiterConfig
    {
        #region Private-Members

        private object limiterLock = new object();

        #endregion Private-Members

        #region ILimiterConfig Member

        public string Name { get; set; }

        /// <summary>
        /// GetLimiterType must name a type with a public constructor that takes this config as its
        /// only argument; otherwise Activator.CreateInstance throws MissingMethodException.
        /// </summary>
        public ILimiter CreateLimiter()
        {
            return (ILimiter)Activator.CreateInstance(this.GetLimiterType(), new object[] { this });
        }

        /// <summary>
        /// Generic string parameters are not accepted here: both setters throw
        /// NotSupportedException.
        /// </summary>
        public void SetParameter(string key, string value)
        {
            throw new NotSupportedException();
        }

        public void SetParameters(IEnumerable<KeyValuePair<string, string>> parameters)
        {
            throw new NotSupportedException();
        }

        #endregion ILimiterConfig Member

        #region Public-Methodes

        public abstract Type GetLimiterType();

        #endregion Public-Methodes
    }
}
