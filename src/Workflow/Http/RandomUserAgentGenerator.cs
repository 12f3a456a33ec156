/*
 * Builds pseudo-random user agent strings of the form prefix (compatible; NameVersion) from one
 * shared Random instance. Generate asks three private helpers for a browser-style prefix, a name,
 * and a version number with an optional suffix, then formats them together. Each helper draws its
 * numbers inside a lock on rngLock, because System.Random is not safe for concurrent use and this
 * instance is static and shared by all callers. A typical result joins one of four prefix strings
 * with a tail such as (compatible; Web3.7r2).
 */
using System;

namespace CrawlerLib.Engine.Workflow.Http
{
    /// <summary>
    /// A helper class for generating a random user agent.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public static class RandomUserAgentGenerator
    {
        #region Enums

        /// <summary>
        /// Enumeration of options for generating a user agent.
        /// </summary>
        [Flags]
        public enum Options
        {
            /// <summary>
            /// The default option.
            /// </summary>
            Default = 0,
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Generates a random user agent string.
        /// </summary>
        /// <param name="options">Options for generating a user agent string.</param>
        /// <returns>
        ///  A randomly generated user agent.
        /// </returns>
        public static string Generate(Options options = Options.Default)
        {
            int roll;

            lock (RandomUserAgentGenerator.rngLock)
            {
                roll = RandomUserAgentGenerator.rng.Next(
                    minValue: 0,
                    maxValue: 30);
            }

            // Each helper takes the lock separately, so draws from concurrent callers may
            // interleave but never run on the generator at the same moment. The name and version
            // are joined with no space, so Fire and 2.5b give (compatible; Fire2.5b).
            return String.Format(
                "{0} (compatible; {1}{2})",
                GenerateMozillaPrefix(),
                GenerateNamePrefix(),
                GenerateVersion());
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Generates a mozilla prefix for a user agent string.
        /// </summary>
        /// <returns>
        /// The mozilla prefix.
        /// </returns>
        private static string GenerateMozillaPrefix()
        {
            int roll;

            // This is the same lock that guards every other draw, since these helpers can run on
            // several threads at once.
            lock (RandomUserAgentGenerator.rngLock)
            {
                // Next excludes maxValue, so roll is 0 to 3, with each value equally likely.
                roll = RandomUserAgentGenerator.rng.Next(
                    minValue: 0,
                    maxValue: 4);
            }
            // The default branch covers roll 0, so each of the four prefixes has a one-in-four
            // chance.
            switch (roll)
            {
                default:
                    return "Mozilla/5.0";
                case 1:
                    return "Mozilla/2.0";
                case 2:
                    return "Mozilla/3.0";
                case 3:
                    return "Mozilla/4.0";
            }
        }

        /// <summary>
        /// Gernerates a name prefix for a user agent string.
        /// </summary>
        /// <returns>
        /// The name prefix.
        /// </returns>
        private static string GenerateNamePrefix()
        {
            int roll;

            lock (RandomUserAgentGenerator.rngLock)
            {
                // The upper bound of 30 is exclusive, giving 0 to 29, one value per name below.
                roll = RandomUserAgentGenerator.rng.Next(
                    minValue: 0,
                    maxValue: 30);
            }

            switch (roll)
            {
                // The default label catches roll 0, which makes this name exactly as likely as
                // each of the other twenty-nine.
                default:
                    return "Min";
                case 1:
                    return "Mad";
                case 2:
                    return "New";
                case 3:
                    return "Web";
                case 4:
                    return "Net";
                case 5:
                    return "Power";
                case 6:
                    return "Ice";
                case 7:
                    return "Fire";
                case 8:
                    return "Fluid";
                case 9:
                    return "Cyber";
                case 10:
                    return "Luna";
                case 11:
                    return "Mind";
                case 12:
                    return "Rock";
                case 13:
                    return "Sun";
                case 14:
                    return "Moon";
                case 15:
                    return "Silver";
                case 16:
                    return "Gold";
                case 17:
                    return "White";
                case 18:
                    return "Black";
                case 19:
                    return "Red";
                case 20:
                    return "Blue";
                case 21:
                    return "Green";
                case 22:
                    return "Yello";
                case 23:
                    return "Sea";
                case 24:
                    return "Land";
                case 25:
                    return "Iland";
                case 26:
                    return "Shore";
                case 27:
                    return "Vimp";
                case 28:
                    return "Val";
                case 29:
                    return "Wak";
            }
        }

        /// <summary>
        /// Generates a version.
        /// </summary>
        /// <param name="withSuffix">if set to <c>true</c> [with suffix].</param>
        /// <param name="majorLower">The major lower.</param>
        /// <param name="majorUpper">The major upper.</param>
        /// <param name="minnorLower">The minnor lower.</param>
        /// <param name="minnorUpper">The minnor upper.</param>
        /// <returns>A verion string.</returns>
        private static string GenerateVersion(bool withSuffix = true,
                                              int majorLower = 0, int majorUpper = 10,
                                              int minnorLower = 0, int minnorUpper = 10)
        {
            int major;
            int minnor;

            // Starts at 0, which no suffix case matches, so a roll that was never drawn means no
            // suffix.
            int roll = 0;
            // All draws for one version happen under a single lock, so another thread cannot take
            // values from the sequence between them.
            lock (RandomUserAgentGenerator.rngLock)
            {
                // The loop redraws both numbers whenever they come out as 0 and 0, so 0.0 is never
                // produced; with the default bounds this rejects one draw pair in a hundred.
                do
                {
                    // With the default bounds both numbers range from 0 to 9, since the upper
                    // bound is exclusive.
                    major = RandomUserAgentGenerator.rng.Next(majorLower, majorUpper);
                    minnor = RandomUserAgentGenerator.rng.Next(minnorLower, minnorUpper);
                } while (major == 0 && minnor == 0);

                if (withSuffix)
                {
                    // Uses the same 0 to 29 range as the name roll, so each suffix, and the empty
                    // one, is equally likely.
                    roll = RandomUserAgentGenerator.rng.Next(
                        minValue: 0,
                        maxValue: 30);
                }
            }

            // Stays empty for roll 0, which no case matches, giving a one-in-thirty chance of a
            // bare version.
            var suffix = String.Empty;

            // The flag is checked again outside the lock so that the string work does not hold it.
            if (withSuffix)
            {
                // Rolls 1 to 9 give rel.N, 10 gives a, 11 to 19 give rN, 20 gives b, and 21 to 29
                // give dev.N.
                switch (roll)
                {
                    case 1:
                        // String.Format with a constant and no arguments returns the constant
                        // unchanged.
                        suffix = String.Format("rel.1");
                        break;
                    case 2:
                        suffix = String.Format("rel.2");
                        break;
                    case 3:
                        suffix = String.Format("rel.3");
                        break;
                    case 4:
                        suffix = String.Format("rel.4");
                        break;
                    case 5:
                        suffix = String.Format("rel.5");
                        break;
                    case 6:
                        suffix = String.Format("rel.6");
                        break;
                    case 7:
                        suffix = String.Format("rel.7");
                        break;
                    case 8:
                        suffix = String.Format("rel.8");
                        break;
                    case 9:
                        suffix = String.Format("rel.9");
                        break;
                    case 10:
                        suffix = String.Format("a");
                        break;
                    case 11:
                        suffix = String.Format("r1");
                        break;
                    case 12:
                        suffix = String.Format("r2");
                        break;
                    case 13:
                        suffix = String.Format("r3");
                        break;
                    case 14:
                        suffix = String.Format("r4");
                        break;
                    case 15:
                        suffix = String.Format("r5");
                        break;
                    case 16:
                        suffix = String.Format("r6");
                        break;
                    case 17:
                        suffix = String.Format("r7");
                        break;
                    case 18:
                        suffix = String.Format("r8");
                        break;
                    case 19:
                        suffix = String.Format("r9");
                        break;
                    case 20:
                        suffix = String.Format("b");
                        break;
                    case 21:
                        suffix = String.Format("dev.1");
                        break;
                    case 22:
                        suffix = String.Format("dev.2");
                        break;
                    case 23:
                        suffix = String.Format("dev.3");
                        break;
                    case 24:
                        suffix = String.Format("dev.4");
                        break;
                    case 25:
                        suffix = String.Format("dev.5");
                        break;
                    case 26:
                        suffix = String.Format("dev.6");
                        break;
                    case 27:
                        suffix = String.Format("dev.7");
                        break;
                    case 28:
                        suffix = String.Format("dev.8");
                        break;
                    case 29:
                        suffix = String.Format("dev.9");
                        break;
                }
            }

            // Joins the parts as major.minor followed by the suffix, so major 3, minor 7 and roll
            // 12 give 3.7r2, while major 0, minor 5 and roll 0 give 0.5.
            return String.Format("{0}.{1}{2}", major, minnor, suffix);
        }

        #endregion

        /// <summary>
        /// The random generator.
        /// </summary>
        private static readonly Random rng = new Random();

        /// <summary>
        /// The lock for the random generator.
        /// </summary>
        private static readonly object rngLock = new object();
    }
}
