/*
 * Holds the process-wide license state. Signed license XML is decoded and its signature checked
 * for this assembly. Each grant it lists is then tried as an upgrade of the current license, which
 * sets the edition name and the throughput limits. A license comes from LoadLicense or, if none
 * was loaded when Lock runs, from files matching CrawlerLib.*.license in the application base
 * directory. Lock freezes the state: the limit and license-data getters throw until it has run,
 * and LoadLicense throws after it. Rejected grants and rejected licenses are kept in lists that
 * callers read through RejectedGrants and RejectedLicenses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace CrawlerLib.Engine
{
    [System.Reflection.Obfuscation(Exclude = false)]
    public static class License
    {
        /// <summary>
        /// Edition derived from the effective product id; it stays None until UpdateLicenseSettings
        /// accepts a grant.
        /// </summary>
        public enum LicenseTypeEnum
        {
            None = 0,
            Anonymous = 1,
            Community = 2,
            Unrestricted = 3
        }

        /// <summary>
        /// One grant token that parsed correctly but that UpgradeCurrentLicense refused; Reason is
        /// the exception's message.
        /// </summary>
        public class RejectedGrant
        {
            public Exception Exception { get; set; }
            public string Grant { get; set; }
            public string Reason { get; set; }

            public override string ToString()
            {
                return string.Format("Grant Rejected [{0}]: {1}", Grant, Reason);
            }
        }

        /// <summary>
        /// One license source that failed as a whole. RejectedGrants is filled only when the
        /// failure was that every grant was rejected; for any other failure the exception's Data
        /// has no such entry, so it is null.
        /// </summary>
        public class RejectedLicense
        {
            public Exception Exception { get; set; }
            public string LicenseFileName { get; set; }
            public string Reason { get; set; }
            public RejectedGrant[] RejectedGrants { get; set; }

            public override string ToString()
            {
                return string.Format("License Rejected [{0}]: {1}", LicenseFileName, Reason);
            }
        }

        /// <summary>
        /// An accepted grant together with its signed document. ProductId and ProductVersion come
        /// straight from the grant token. The Effective pair comes from MapEffectiveProduct, and
        /// the edition rules and upgrade checks use only that pair.
        /// </summary>
        class GrantedLicense
        {
            public string EffectiveProductId { get; set; }
            public int EffectiveProductVersion { get; set; }
            public DateTime EffectiveUpdatesTill { get; set; }
            public DateTime Issued { get; set; }
            public XmlDocument LicenseData { get; set; }
            public string ProductId { get; set; }
            public int ProductVersion { get; set; }
            public DateTime Updates { get; set; }
        }


        /// <summary>
        /// A grant token is split on '.' into exactly these two parts, so "engine-community.3"
        /// gives the id "engine-community" at index 0 and the version 3 at index 1.
        /// </summary>
        const int ProductIdIndex = 0;
        const int ProductPartsCount = 2;
        const int ProductVersionIndex = 1;
            
        /// <summary>
        /// The edition fields below are written only by UpdateLicenseSettings and read through
        /// getters that require Lock to have run.
        /// </summary>
        static LicenseTypeEnum licenseType;
        static string licenseTypeString;

        static int restrictionMaxEngineWorkerThreadCount;
        static int restrictionMaxTasksPerMinute;
        static TimeSpan restrictionMaxTasksPerMinuteMaxCheckInterval;
        static int restrictionMaxWorkingTasks;

        /// <summary>
        /// Set by Lock and never cleared in this class; it is volatile so the limit getters, which
        /// take no lock, see the change from any thread.
        /// </summary>
        static volatile bool isLocked;


        /// <summary>
        /// The current license starts as a sentinel with id "none" and no LicenseData. The "none
        /// -&gt; ..." upgrade paths depend on that id, and Lock uses the null LicenseData to decide
        /// whether to scan for license files.
        /// </summary>
        static GrantedLicense license = new GrantedLicense { ProductId = "none", EffectiveProductId = "none" };
        /// <summary>
        /// Guards loading and the first phase of Lock; the data getters also take it so that the
        /// license and its document are read together.
        /// </summary>
        static readonly object licenseLock = new object();
        /// <summary>
        /// Both lists accumulate across every load in the process and are never emptied here.
        /// </summary>
        static readonly List<RejectedGrant> rejectedGrants = new List<RejectedGrant>();
        static readonly List<RejectedLicense> rejectedLicenses = new List<RejectedLicense>();

        /// <summary>
        /// Starts with no edition and all limits at zero, so until a grant is accepted every
        /// restriction reads as zero.
        /// </summary>
        static License()
        {
            licenseType = LicenseTypeEnum.None;
            licenseTypeString = string.Empty;
            restrictionMaxEngineWorkerThreadCount = 0;
            restrictionMaxTasksPerMinute = 0;
            restrictionMaxWorkingTasks = 0;
            restrictionMaxTasksPerMinuteMaxCheckInterval = TimeSpan.Zero;
        }

        /// <summary>
        /// Copies the edition and limits for license.EffectiveProductId into the static fields, so
        /// it must run right after license is replaced. The default case throws, but
        /// UpgradeCurrentLicense only assigns ids its switch has already accepted. The unrestricted
        /// edition uses int.MaxValue and TimeSpan.MaxValue.
        /// </summary>
        private static void UpdateLicenseSettings()
        {
            switch (license.EffectiveProductId)
            {
                case "engine-anonymous":
                    licenseType = LicenseTypeEnum.Anonymous;
                    licenseTypeString = "Anonymous Edition";
                    restrictionMaxEngineWorkerThreadCount = 1;
                    restrictionMaxWorkingTasks = 2;
                    restrictionMaxTasksPerMinute = 60;
                    restrictionMaxTasksPerMinuteMaxCheckInterval = TimeSpan.FromSeconds(60);
                    break;
                case "engine-community":
                    licenseType = LicenseTypeEnum.Community;
                    licenseTypeString = "Community Edition";
                    restrictionMaxEngineWorkerThreadCount = 2;
                    restrictionMaxWorkingTasks = 20;
                    restrictionMaxTasksPerMinute = 600;
                    restrictionMaxTasksPerMinuteMaxCheckInterval = TimeSpan.FromSeconds(120);
                    break;
                case "engine-unrestricted":
                    licenseType = LicenseTypeEnum.Unrestricted;
                    licenseTypeString = "Unrestricted Edition";
                    restrictionMaxEngineWorkerThreadCount = int.MaxValue;
                    restrictionMaxWorkingTasks = int.MaxValue;
                    restrictionMaxTasksPerMinute = int.MaxValue;
                    restrictionMaxTasksPerMinuteMaxCheckInterval = TimeSpan.MaxValue;
                    break;
                default:
                    throw new InvalidOperationException("Can't update license settings for effective product id: " + license.EffectiveProductId); 
            }
        }

        /// <summary>
        /// The parameter shadows the static license field, so only the object passed in is changed.
        /// The id is lower-cased and "framework" is mapped onto "engine-unrestricted"; the version
        /// is carried over unchanged. For example, the grant "Framework.1" ends with the effective
        /// id "engine-unrestricted" and effective version 1, while ProductId keeps "Framework".
        /// </summary>
        private static void MapEffectiveProduct(GrantedLicense license)
        {
            license.EffectiveProductId = license.ProductId.ToLowerInvariant();
            license.EffectiveProductVersion = license.ProductVersion;

            switch (license.EffectiveProductId)
            {
                case "framework":
                    license.EffectiveProductId = "engine-unrestricted";
                    break;
            }
        }

        private static void OnLockLicense()
        {
        }

        /// <summary>
        /// Makes newLicense current only if its edition is supported, its unrestricted terms hold
        /// and it is a strict upgrade. Otherwise it throws and leaves license and the settings
        /// untouched, and LoadLicenseInternal records the failure as a rejected grant.
        /// </summary>
        private static void UpgradeCurrentLicense(GrantedLicense newLicense)
        {
            MapEffectiveProduct(newLicense);

            switch (newLicense.EffectiveProductId)
            {
                case "engine-anonymous":
                case "engine-community":
                    break;
                case "engine-unrestricted":
                    // Checks the raw ProductVersion from the token, which for an unrestricted
                    // grant must be 1.
                    if (newLicense.ProductVersion != 1)
                        throw new InvalidOperationException("License Rejected, Version wrong");
                    // The updates date may be at most 365 days before the assembly's linker
                    // timestamp. With a timestamp of day D, an updates date of D-365 passes and
                    // D-366 throws.
                    DateTime assemblyLinkerTimestamp = LicenseUtilities.GetLinkerTimestamp(typeof(License).Assembly);
                    if (newLicense.Updates < assemblyLinkerTimestamp.AddDays(-365))
                        throw new InvalidOperationException("License Rejected, updates only available till " + newLicense.Updates);
                    break;
                default:
                    throw new InvalidOperationException(string.Format("License Rejected Grant for Product Id {0}/{1} not supported", newLicense.ProductId, newLicense.EffectiveProductId));
            }
            
            // When the edition changes, only the moves listed below are allowed: from none, or
            // from a lower edition to a higher one. A current "engine-community" with a new
            // "engine-anonymous" builds "engine-community -> engine-anonymous", falls to the
            // default case and throws.
            if (!string.Equals(license.EffectiveProductId, newLicense.EffectiveProductId, StringComparison.InvariantCultureIgnoreCase))
            {
                //------
                // Upgrade only (no downgrade, e.g. unrestricted to community)
                //------
                string upgradePath = license.EffectiveProductId + " -> " + newLicense.EffectiveProductId;
                switch (upgradePath)
                {
                    case "none -> engine-anonymous":
                    case "none -> engine-community":
                    case "none -> engine-unrestricted":
                    case "engine-anonymous -> engine-community":
                    case "engine-anonymous -> engine-unrestricted":
                    case "engine-community -> engine-unrestricted":
                        license = newLicense;
                        UpdateLicenseSettings();
                        break;

                    default:
                        throw new InvalidOperationException("License Rejected, no upgrade path for " + upgradePath);
                }
            }
            else
            {
                //------
                // Same edition, check Version
                //------
                if (license.EffectiveProductVersion < newLicense.EffectiveProductVersion)
                {
                    // Within the same edition only a strictly higher version replaces the current
                    // one. With current version 2, a new version 3 is accepted, while 2 or 1
                    // throws; so a license that lists the same grant twice rejects the second
                    // copy.
                    license = newLicense;
                    UpdateLicenseSettings();
                }
                else
                {
                    throw new InvalidOperationException(string.Format("License Rejected Product {0}/{1} (Version {2}) has no higher version than current license ( Version {3})", newLicense.ProductId, newLicense.EffectiveProductId, newLicense.ProductVersion, license.ProductVersion));
                }
            }
        }
        /// <summary>
        /// Every limit getter reads its field without taking licenseLock and refuses to answer
        /// until Lock has set isLocked.
        /// </summary>
        public static LicenseTypeEnum LicenseType
        {
            get
            {
                if (!isLocked)
                    throw new InvalidOperationException("License must be locked");
                return licenseType;
            }
        }

        public static string LicenseTypeString 
        {
            get
            {
                if (!isLocked)
                    throw new InvalidOperationException("License must be locked");
                return licenseTypeString;
            }
        }

        public static int RestrictionMaxEngineWorkerThreadCount
        {
            get
            {
                if (!isLocked)
                    throw new InvalidOperationException("License must be locked");
                return restrictionMaxEngineWorkerThreadCount;
            }
        }

        public static int RestrictionMaxTasksPerMinute
        {
            get
            {
                if (!isLocked)
                    throw new InvalidOperationException("License must be locked");
                return restrictionMaxTasksPerMinute;
            }
        }

        public static TimeSpan RestrictionMaxTasksPerMinuteMaxCheckInterval
        {
            get
            {
                if (!isLocked)
                    throw new InvalidOperationException("License must be locked");
                return restrictionMaxTasksPerMinuteMaxCheckInterval;
            }
        }

        public static int RestrictionMaxWorkingTasks
        {
            get
            {
                if (!isLocked)
                    throw new InvalidOperationException("License must be locked");
                return restrictionMaxWorkingTasks;
            }
        }

        /// <summary>
        /// Applies license bytes supplied by the caller before Lock; several calls may each upgrade
        /// the current license. On any failure, including a call after Lock, it records a
        /// RejectedLicense under licenseFileName and rethrows the original exception.
        /// </summary>
        public static void LoadLicense(byte[] licenseData, string licenseFileName)
        {
            lock (licenseLock)
            {
                try
                {
                    if (isLocked)
                        throw new InvalidOperationException("License is already locked");
                    LoadLicenseInternal(licenseData);
                }
                catch (Exception ex)
                {
                    // The cast yields null when the exception has no "RejectedGrants" entry, which
                    // holds for every failure except all grants being rejected.
                    RejectedGrant[] rejectedGrants = (RejectedGrant[])ex.Data["RejectedGrants"];
                    rejectedLicenses.Add(new RejectedLicense { LicenseFileName = licenseFileName, Reason = ex.Message, Exception = ex, RejectedGrants = rejectedGrants});
                    throw;
                }
            }
        }

        /// <summary>
        /// Freezes the license state. If a license was already loaded, it returns at once.
        /// Otherwise it scans the license files outside licenseLock and throws if none was
        /// accepted. isLocked is set before the scan, so any LoadLicense call from then on throws,
        /// and a second Lock call returns immediately.
        /// </summary>
        public static void Lock()
        {
            lock (licenseLock)
            {
                if (isLocked)
                    return;
                isLocked = true;
                if (license.LicenseData != null)
                {
                    OnLockLicense();
                    return;
                }
            }

            CheckLicenseFiles();

            if (license.LicenseData == null)
            {
                StringBuilder reasons = new StringBuilder();
                // The message lists every rejected license recorded so far, including those from
                // earlier LoadLicense calls, and the same array is attached to the exception's
                // Data under "RejectedLicenses".
                foreach (RejectedLicense rl in RejectedLicenses)
                {
                    reasons.Append(Environment.NewLine);
                    reasons.Append("Rejected :");
                    reasons.Append(rl.LicenseFileName);
                    reasons.Append(": ");
                    reasons.Append(rl.Reason);
                }
                throw new InvalidOperationException(string.Format("No license found for {0} / {1} Rejected Licenses: {2}", typeof(License).Assembly.FullName, RejectedLicenses.Length, reasons)){Data = {{"RejectedLicenses", RejectedLicenses}}};
            }
            OnLockLicense();
        }

        /// <summary>
        /// Decodes, verifies and applies one license document. It throws on unparsable XML, a
        /// failed signature check, a missing issued, updates or granted element, a malformed grant
        /// token, or when no grant was accepted. Grants accepted before a later malformed token
        /// stay applied.
        /// </summary>
        private static void LoadLicenseInternal(byte[] licenseData)
        {
            string utf8LicenseString = null;
            Encoding[] encodings = new Encoding[] { 
                Encoding.Unicode, 
                Encoding.BigEndianUnicode, 
                Encoding.UTF8, 
                Encoding.UTF32
            };
            // Picks the encoding by byte-order mark. The first encoding in the array whose
            // preamble matches the leading bytes decodes the whole buffer, and the mark's
            // characters are then removed from the text, so the array's order decides ties. Data
            // with no matching mark is decoded as UTF-8 below.
            foreach (Encoding encoding in encodings)
            {
                byte[] preamble = encoding.GetPreamble();
                if (licenseData.Length < preamble.Length)
                    continue;
                bool match = true;
                for(int i = 0; i < preamble.Length; i++)
                {
                    if (licenseData[i] != preamble[i])
                    {
                        match = false;
                        break;
                    }
                }
                if (match)
                {
                    string tmp = encoding.GetString(licenseData);
                    string preambleString = encoding.GetString(preamble);
                    utf8LicenseString = tmp.Replace(preambleString, string.Empty);
                    break;
                }
            }
            if (utf8LicenseString == null)
                utf8LicenseString = Encoding.UTF8.GetString(licenseData);

            // Setting XmlResolver to null means no external resources are fetched while the XML is
            // parsed.
            XmlDocument doc = new XmlDocument { PreserveWhitespace = false, XmlResolver = null };
            doc.LoadXml(utf8LicenseString);
            // Elements are read only after VerifyXml accepts the document with the provider that
            // LicenseUtilities returns for this assembly.
            if (!LicenseUtilities.VerifyXml(doc, LicenseUtilities.GetCryptoProviderForAssembly(typeof(License).Assembly)))
                throw new CryptographicException("The License is not signed for this assembly");

            XmlNode issueNode = doc.SelectSingleNode("//license/issued");
            if (issueNode == null)
                throw new FormatException("The license XML must have a //license/issued element");
            // Parsed with the current culture; a value that will not parse throws FormatException
            // and rejects the whole license.
            DateTime issued = DateTime.Parse(issueNode.InnerText);

            XmlNode updatesNode = doc.SelectSingleNode("//license/updates");
            if (updatesNode == null)
                throw new FormatException("The license XML must have a //license/updates element");
            DateTime updates = DateTime.Parse(updatesNode.InnerText);

            XmlNode grantedNode = doc.SelectSingleNode("//license/granted");
            if (grantedNode == null)
                throw new FormatException("The license XML must have a //license/granted element");
            string grantedValue = grantedNode.InnerText;

            List<RejectedGrant> rejectedGrantsForCurrentLicense = new List<RejectedGrant>();

            bool oneGrantSuccessful = false;
            // Grants are separated by commas, semicolons or spaces, and empty entries are dropped.
            // For example, "engine-community.2; framework.1" gives two tokens, tried in order, and
            // each builds on whatever earlier tokens were accepted.
            foreach (string item in grantedValue.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = item.Split(new char[] { '.' });
                // A token with no dot or with several dots aborts the whole license, not just this
                // grant.
                if (parts.Length != ProductPartsCount)
                    throw new FormatException("The grant element must have two parts separated by an . (dot)");

                int productVersion;
                // A version part that is not an int also aborts the whole license, through the
                // else branch below.
                if (int.TryParse(parts[ProductVersionIndex], out productVersion))
                {
                    GrantedLicense newLicense = new GrantedLicense { 
                        ProductId = parts[ProductIdIndex], 
                        ProductVersion = productVersion, 
                        LicenseData = doc, 
                        Issued = issued,
                        Updates = updates
                    };
                    // An upgrade failure rejects only this grant. It is recorded both for this
                    // license and in the global list, and the later tokens are still tried.
                    try
                    {
                        UpgradeCurrentLicense(newLicense);
                        oneGrantSuccessful = true;
                    }
                    catch(Exception ex)
                    {
                        RejectedGrant rg = new RejectedGrant { Grant = item, Exception = ex, Reason = ex.Message };
                        rejectedGrantsForCurrentLicense.Add(rg);
                        rejectedGrants.Add(rg);
                    }
                }
                else
                {
                    throw new FormatException("The grant element must have a version number (int) as second part");
                }
            }
            // An empty granted element gives a FormatException. Otherwise the rejected grants
            // travel in the exception's Data so that LoadLicense and CheckLicenseFiles can attach
            // them to the RejectedLicense.
            if (!oneGrantSuccessful)
            {
                if (rejectedGrantsForCurrentLicense.Count == 0)
                    throw new FormatException("The /license/granted element must have at least one grant");
                else
                    throw new InvalidOperationException("All grants are rejected"){Data = {{"RejectedGrants", rejectedGrantsForCurrentLicense.ToArray() }}};
            }
        }

        /// <summary>
        /// Tries every file in the application base directory that matches CrawlerLib.*.license.
        /// Each failure is recorded as a RejectedLicense and swallowed, so one bad file does not
        /// stop the rest, and later files can still upgrade what earlier ones set.
        /// </summary>
        private static void CheckLicenseFiles()
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string fileName in Directory.EnumerateFiles(baseDirectory, "CrawlerLib.*.license"))
            {
                try
                {
                    byte[] licenseData = File.ReadAllBytes(fileName);
                    LoadLicenseInternal(licenseData);
                }
                catch (Exception ex)
                {
                    RejectedGrant[] rejectedGrants = (RejectedGrant[])ex.Data["RejectedGrants"];
                    rejectedLicenses.Add(new RejectedLicense { LicenseFileName = fileName, Reason = ex.Message, Exception = ex, RejectedGrants = rejectedGrants });
                }
            }
        }

        /// <summary>
        /// The customer and product text getters read optional elements from the document of the
        /// current license. They take licenseLock, require Lock, and return an empty string when
        /// the element is absent.
        /// </summary>
        public static string CustomerAddressLine1
        {
            get
            {
                lock (licenseLock)
                {
                    if (!isLocked)
                        throw new InvalidOperationException("License must be locked");
                    XmlNode n = license.LicenseData.SelectSingleNode("//license/customer/addressLine1");
                    if (n == null)
                        return string.Empty;
                    return n.InnerText;
                }
            }
        }

        public static string CustomerAddressLine2
        {
            get
            {
                lock (licenseLock)
                {
                    if (!isLocked)
                        throw new InvalidOperationException("License must be locked");
                    XmlNode n = license.LicenseData.SelectSingleNode("//license/customer/addressLine2");
                    if (n == null)
                        return string.Empty;
                    return n.InnerText;
                }
            }
        }

        public static string CustomerCity
        {
            get
            {
                lock (licenseLock)
                {
                    if (!isLocked)
                        throw new InvalidOperationException("License must be locked");
                    XmlNode n = license.LicenseData.SelectSingleNode("//license/customer/city");
                    if (n == null)
                        return string.Empty;
                    return n.InnerText;
                }
            }
        }

        public static string CustomerCompany
        {
            get
            {
                lock (licenseLock)
                {
                    if (!isLocked)
                        throw new InvalidOperationException("License must be locked");
                    XmlNode n = license.LicenseData.SelectSingleNode("//license/customer/company");
                    if (n == null)
                        return string.Empty;
                    return n.InnerText;
                }
            }
        }

        public static string CustomerCountry
        {
            get
            {
                lock (licenseLock)
                {
                    if (!isLocked)
                        throw new InvalidOperationException("License must be locked");
                    XmlNode n = license.LicenseData.SelectSingleNode("//license/customer/country");
                    if (n == null)
                        return string.Empty;
                    return n.InnerText;
                }
            }
        }

        public static string CustomerEmail
        {
            get
            {
                lock (licenseLock)
                {
                    if (!isLocked)
                        throw new InvalidOperationException("License must be locked");
                    XmlNode n = license.LicenseData.SelectSingleNode("//license/customer/email");
                    if (n == null)
                        return string.Empty;
                    return n.InnerText;
                }
            }
        }

        public static string CustomerFax
        {
            get
            {
                lock (licenseLock)
                {
                    if (!isLocked)
                        throw new InvalidOperationException("License must be locked");
                    XmlNode n = license.LicenseData.SelectSingleNode("//license/customer/fax");
                    if (n == null)
                        return string.Empty;
                    return n.InnerText;
                }
            }
        }

        public static string CustomerFirstName
        {
            get
            {
                lock (licenseLock)
                {
                    if (!isLocked)
                        throw new InvalidOperationException("License must be locked");
                    XmlNode n = license.LicenseData.SelectSingleNode("//license/customer/firstName");
                    if (n == null)
                        return string.Empty;
                    return n.InnerText;
                }
            }
        }

        public static string CustomerLastName
        {
            get
            {
                lock (licenseLock)
                {
                    if (!isLocked)
                        throw new InvalidOperationException("License must be locked");
                    XmlNode n = license.LicenseData.SelectSingleNode("//license/customer/lastName");
                    if (n == null)
                        return string.Empty;
                    return n.InnerText;
                }
            }
        }

        public static string CustomerPhone
        {
            get
            {
                lock (licenseLock)
                {
                    if (!isLocked)
                        throw new InvalidOperationException("License must be locked");
                    XmlNode n = license.LicenseData.SelectSingleNode("//license/customer/phone");
                    if (n == null)
                        return string.Empty;
                    return n.InnerText;
                }
            }
        }

        public static string CustomerZipPostalCode
        {
            get
            {
                lock (licenseLock)
                {
                    if (!isLocked)
                        throw new InvalidOperationException("License must be locked");
                    XmlNode n = license.LicenseData.SelectSingleNode("//license/customer/zipPostalCode");
                    if (n == null)
                        return string.Empty;
                    return n.InnerText;
                }
            }
        }

        /// <summary>
        /// True when the current license document has a customer element, whatever its contents.
        /// </summary>
        public static bool HasCustomer
        {
            get
            {
                lock (licenseLock)
                {
                    if (!isLocked)
                        throw new InvalidOperationException("License must be locked");
                    XmlNode n = license.LicenseData.SelectSingleNode("//license/customer");
                    if (n == null)
                        return false;
                    return true;
                }
            }
        }

        public static bool HasProduct
        {
            get
            {
                lock (licenseLock)
                {
                    if (!isLocked)
                        throw new InvalidOperationException("License must be locked");
                    XmlNode n = license.LicenseData.SelectSingleNode("//license/product");
                    if (n == null)
                        return false;
                    return true;
                }
            }
        }

        /// <summary>
        /// Unlike the optional fields, issued is required, so its absence throws
        /// KeyNotFoundException; loading has already checked that it exists. The value is re-parsed
        /// with the current culture.
        /// </summary>
        public static DateTime Issued
        {
            get
            {
                lock (licenseLock)
                {
                    if (!isLocked)
                        throw new InvalidOperationException("License must be locked");
                    XmlNode n = license.LicenseData.SelectSingleNode("//license/issued");
                    if (n == null)
                        throw new KeyNotFoundException("License Data doesn't contain //license/issued");
                    return DateTime.Parse(n.InnerText);
                }
            }
        }

        /// <summary>
        /// The effective version of the accepted grant, taken from the grant token rather than read
        /// from the XML.
        /// </summary>
        public static int LicenseVersion
        {
            get
            {
                lock (licenseLock)
                {
                    if (!isLocked)
                        throw new InvalidOperationException("License must be locked");
                    return license.EffectiveProductVersion;
                }
            }
        }

        public static string ProductGtin
        {
            get
            {
                lock (licenseLock)
                {
                    if (!isLocked)
                        throw new InvalidOperationException("License must be locked");
                    XmlNode n = license.LicenseData.SelectSingleNode("//license/product/gtin");
                    if (n == null)
                        return string.Empty;
                    return n.InnerText;
                }
            }
        }

        public static string ProductManufacturerPartNumber
        {
            get
            {
                lock (licenseLock)
                {
                    if (!isLocked)
                        throw new InvalidOperationException("License must be locked");
                    XmlNode n = license.LicenseData.SelectSingleNode("//license/product/manufacturerPartNumber");
                    if (n == null)
                        return string.Empty;
                    return n.InnerText;
                }
            }
        }

        public static string ProductName
        {
            get
            {
                lock (licenseLock)
                {
                    if (!isLocked)
                        throw new InvalidOperationException("License must be locked");
                    XmlNode n = license.LicenseData.SelectSingleNode("//license/product/name");
                    if (n == null)
                        return string.Empty;
                    return n.InnerText;
                }
            }
        }

        /// <summary>
        /// Null when the element is absent, otherwise parsed with the current culture; the
        /// purchased date below works the same way.
        /// </summary>
        public static DateTime? ProductPaid
        {
            get
            {
                lock (licenseLock)
                {
                    if (!isLocked)
                        throw new InvalidOperationException("License must be locked");
                    XmlNode n = license.LicenseData.SelectSingleNode("//license/product/paid");
                    if (n == null)
                        return null;
                    return DateTime.Parse(n.InnerText);
                }
            }
        }

        public static DateTime? ProductPurchased
        {
            get
            {
                lock (licenseLock)
                {
                    if (!isLocked)
                        throw new InvalidOperationException("License must be locked");
                    XmlNode n = license.LicenseData.SelectSingleNode("//license/product/purchased");
                    if (n == null)
                        return null;
                    return DateTime.Parse(n.InnerText);
                }
            }
        }

        public static string ProductSku
        {
            get
            {
                lock (licenseLock)
                {
                    if (!isLocked)
                        throw new InvalidOperationException("License must be locked");
                    XmlNode n = license.LicenseData.SelectSingleNode("//license/product/sku");
                    if (n == null)
                        return string.Empty;
                    return n.InnerText;
                }
            }
        }

        /// <summary>
        /// Copies of every rejection recorded since startup. They are readable without Lock and are
        /// copied without taking licenseLock.
        /// </summary>
        public static RejectedGrant[] RejectedGrants
        {
            get
            {
                return rejectedGrants.ToArray();
            }
        }

        public static RejectedLicense[] RejectedLicenses
        {
            get
            {
                return rejectedLicenses.ToArray();
            }
        }

        /// <summary>
        /// Re-read from the document instead of using the Updates value stored on the accepted
        /// grant; its absence throws as for issued.
        /// </summary>
        public static DateTime Updates
        {
            get
            {
                lock (licenseLock)
                {
                    if (!isLocked)
                        throw new InvalidOperationException("License must be locked");
                    XmlNode n = license.LicenseData.SelectSingleNode("//license/updates");
                    if (n == null)
                        throw new KeyNotFoundException("License Data doesn't contain //license/updates");
                    return DateTime.Parse(n.InnerText);
                }
            }
        }
    }
}
