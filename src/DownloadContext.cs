/*
 * Decides whether a download may follow a redirect from one URL to another. The shared instance
 * picks a settings reader once, in its constructor. If the current user's policy registry key
 * holds the protection value, the Group Policy reader is used; otherwise the per-user XML file is
 * read. Each reader starts from the base defaults (protection on, empty whitelist) and keeps them
 * whenever its source is missing, malformed or unreadable. IsAllowedUrlRedirection then compares
 * the normalized source and target against each other and against the whitelist that the reader
 * built with GetDomainFromUrl.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Primitives;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System;
using System.Xml;
using System.Xml.Linq;

namespace SAP.VE.FileTransfer
{
    /// <summary>
    /// Shared creation means the container builds one instance, so the policy or file is read once
    /// for the life of that container.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IDownloadContext))]
    class DownloadContext : IDownloadContext
    {
        /// <summary>
        /// Used as the log source by this class and by every nested reader, including the static
        /// GetDomainFromUrl.
        /// </summary>
        private static readonly string _thisClassName = typeof(DownloadContext).Name;

        /// <summary>
        /// Both values come from the chosen reader and are fixed after construction; the list is
        /// the reader's own list, not a new one.
        /// </summary>
        private readonly bool _allowAnyUrlRedirection;
        private readonly List<string> _domainWhitelist;

        public DownloadContext()
        {
            // The cast gives the conditional a common type, because the two branches create
            // different subclasses.
            var urlRedirectionSettingsReader = GroupPolicyUrlRedirectionReader.IsUrlRedirectionGroupPolicyOn() ?
                (UrlRedirectionReader)new GroupPolicyUrlRedirectionReader() :
                new XmlFileUrlRedirectionReader();

            _allowAnyUrlRedirection = urlRedirectionSettingsReader.AllowAnyUrlRedirection;
            _domainWhitelist = urlRedirectionSettingsReader.DomainWhitelist;

            if (_allowAnyUrlRedirection)
                Logger.Write(LogSeverity.Info, _thisClassName, "URL redirection protection is OFF.");
            else
                Logger.Write(LogSeverity.Info, _thisClassName, String.Format("URL redirection protection is ON. The whitelist contains {0} URL(s).", _domainWhitelist.Count));
        }

        public bool AllowAnyUrlRedirection
        {
            get { return _allowAnyUrlRedirection; }
        }

        public bool IsAllowedUrlRedirection(string sourceUri, string targetUri)
        {
            if (_allowAnyUrlRedirection)
                return true;

            // A source that cannot be parsed is logged and denied, so the target is never
            // examined.
            string sourceDomain;
            try
            {
                sourceDomain = new Uri(sourceUri).GetLeftPart(UriPartial.Authority);
            }
            catch (UriFormatException e)
            {
                Logger.Write(LogSeverity.Error, _thisClassName, String.Format("Source URI '{0}' has incorrect format: {1}", sourceUri, e.Message));
                return false;
            }


            // The parsed target is kept because the bare-authority whitelist check needs its
            // Scheme and Authority.
            string targetDomain;
            Uri target;
            try
            {
                target = new Uri(targetUri);
                targetDomain = target.GetLeftPart(UriPartial.Authority);
            }
            catch (UriFormatException e)
            {
                Logger.Write(LogSeverity.Error, _thisClassName, String.Format("Target URI '{0}' has incorrect format: {1}", targetUri, e.Message));
                return false;
            }

            // Exact string match, so whitelist entries must be normalized the same way, which
            // GetDomainFromUrl does: scheme and authority, or the authority alone for a bare domain.
            return (sourceDomain == targetDomain) || _domainWhitelist.Contains(targetDomain)
                || ((target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps) && _domainWhitelist.Contains(target.Authority));
        }


        /// <summary>
        /// The base constructor sets the protected defaults. They are what callers see whenever a
        /// subclass constructor returns early or fails.
        /// </summary>
        private abstract class UrlRedirectionReader
        {
            public bool AllowAnyUrlRedirection { get; protected set; }
            public List<string> DomainWhitelist { get; protected set; }

            public UrlRedirectionReader()
            {
                AllowAnyUrlRedirection = false;
                DomainWhitelist = new List<string>();
            }


            protected static string GetDomainFromUrl(string url)
            {
                if (string.IsNullOrEmpty(url))
                    return null;

                Uri resultUri;
                if (Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out resultUri) == false) 
                    return null;

                if (resultUri.IsAbsoluteUri)
                {
                    if (resultUri.Scheme == Uri.UriSchemeHttp || resultUri.Scheme == Uri.UriSchemeHttps)
                        return resultUri.GetLeftPart(UriPartial.Authority);
                }
                else
                {
                    // A bare domain keeps no scheme, so it admits both http and https.
                    if (Uri.TryCreate(Uri.UriSchemeHttp + "://" + url, UriKind.Absolute, out resultUri))
                        return resultUri.Authority;
                }

                Logger.Write(LogSeverity.Warning, _thisClassName, String.Format("Not an HTTP/HTTPS URL in the URL redirection whitelist: {0}.", url));
                return null;
            }
        }


        /// <summary>
        /// Reads the settings from the current user's policy hive.
        /// </summary>
        private class GroupPolicyUrlRedirectionReader : UrlRedirectionReader
        {
            private const string RootRegistryKey = @"Software\Policies\SAP\SAP 3D Visual Enterprise";
            private static readonly string UrlWhitelistRegistryKey = RootRegistryKey + @"\URLWhiteList";
            private const string UrlRedirectProtectionRegistryValueName = @"URLRedirectProtection";

            /// <summary>
            /// The mere presence of the value, of any registry type, selects this reader; a read
            /// failure is logged and falls back to the XML reader.
            /// </summary>
            public static bool IsUrlRedirectionGroupPolicyOn()
            {
                try
                {
                    using (RegistryKey policyKey = Registry.CurrentUser.OpenSubKey(RootRegistryKey))
                    {
                        if (policyKey == null)
                            return false;

                        return policyKey.GetValue(UrlRedirectProtectionRegistryValueName) != null;
                    }
                }
                catch (Exception e)
                {
                    Logger.Write(LogSeverity.Error, _thisClassName, String.Format("Failed to check existence of URL redirection group policy: {0}", e.Message));
                    return false;
                }
            }

            /// <summary>
            /// The protection value must be a DWORD. A value of 0 or below allows any redirect, and
            /// a value above 0 turns protection on and loads the whitelist. For example, 1 means
            /// protection on, with only the listed domains allowed.
            /// </summary>
            public GroupPolicyUrlRedirectionReader()
            {
                try
                {
                    using (RegistryKey policyKey = Registry.CurrentUser.OpenSubKey(RootRegistryKey))
                    {
                        if (policyKey == null)
                            return;

                        // Values of other kinds, such as strings, arrive as non-int objects and
                        // become null here. That leaves the defaults, so protection stays on with
                        // an empty whitelist.
                        var protectionValue = policyKey.GetValue(UrlRedirectProtectionRegistryValueName) as int?;
                        if (protectionValue.HasValue == false)
                            return;

                        AllowAnyUrlRedirection = protectionValue <= 0;
                        Logger.Write(LogSeverity.Info, _thisClassName, "URL redirection settings defined in Group Policy.");

                        if (AllowAnyUrlRedirection == false)
                        {
                            try
                            {
                                using (RegistryKey whitelistKey = Registry.CurrentUser.OpenSubKey(UrlWhitelistRegistryKey))
                                {
                                    // Value names are ignored; only each value's string data is
                                    // normalized. Non-string data becomes null and is dropped.
                                    if (whitelistKey != null)
                                        DomainWhitelist.AddRange(whitelistKey.GetValueNames()
                                          .Select(valueName => GetDomainFromUrl(whitelistKey.GetValue(valueName) as string))
                                          .Where(domain => domain != null));
                                }
                            }
                            catch(Exception e)
                            {
                                // A failure while reading clears any entries already added, so no
                                // partial whitelist survives; protection stays on.
                                AllowAnyUrlRedirection = false;
                                DomainWhitelist.Clear();
                                Logger.Write(LogSeverity.Error, _thisClassName,
                                    String.Format("Failed to read whitelist from URL redirection group policy: {0}", e.Message));
                            }
                        }
                    }
                }
                catch(Exception e)
                {
                    // Any failure before the whitelist is read forces protection on.
                    AllowAnyUrlRedirection = false;
                    Logger.Write(LogSeverity.Error, _thisClassName, 
                        String.Format("Failed to read redirection protection attribute from URL redirection group policy: {0}", e.Message));
                }
            }
        }


        /// <summary>
        /// Reads the settings from an XML file, which must pass schema validation before any value
        /// is used.
        /// </summary>
        private class XmlFileUrlRedirectionReader : UrlRedirectionReader
        {
            private const string _urlRedirectionXmlResourceName = "SAP.VE.FileTransfer.Schemas.UrlRedirection.xsd";

            /// <summary>
            /// A fixed file under the roaming application data folder, built with nested
            /// Path.Combine calls.
            /// </summary>
            private static readonly string _urlRedirectionSettingsXmlLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                      Path.Combine("SAP", Path.Combine("SAP 3D Visual Enterprise", "URLRedirection.xml")));

            /// <summary>
            /// Maps the settings namespace to the embedded schema resource that XmlValidator checks
            /// against.
            /// </summary>
            private static readonly Dictionary<string, string> _namespaceTable = new Dictionary<string, string>
            {
                {NS.UrlRedirection, _urlRedirectionXmlResourceName}
            };

            public XmlFileUrlRedirectionReader()
            {
                XDocument redirectionDocument = null;
                try
                {
                    // DTDs are refused, no external resources are resolved, and whitespace nodes
                    // are dropped.
                    var readerSettings = new XmlReaderSettings
                    {
                        DtdProcessing = DtdProcessing.Prohibit,
                        XmlResolver = null,
                        IgnoreWhitespace = true
                    };
                    using (XmlReader reader = XmlReader.Create(_urlRedirectionSettingsXmlLocation, readerSettings))
                    {
                        redirectionDocument = XDocument.Load(reader);
                    }
                }
                catch (XmlException e)
                {
                    Logger.Write(LogSeverity.Error, _thisClassName,
                        String.Format("Failed to load URL redirection settings from file '{0}': {1}", _urlRedirectionSettingsXmlLocation, e.Message));
                    return;
                }
                catch (IOException e)
                {
                    // A missing file or folder is the normal case when no file has been set up, so
                    // it is logged as info rather than as an error.
                    if (e is DirectoryNotFoundException || e is FileNotFoundException)
                    {
                        Logger.Write(LogSeverity.Info, _thisClassName,
                            String.Format("URL redirection settings file '{0}' not found.", _urlRedirectionSettingsXmlLocation));
                    }
                    else
                    {
                        Logger.Write(LogSeverity.Error, _thisClassName,
                            String.Format("Failed to load URL redirection settings from file '{0}': {1}", _urlRedirectionSettingsXmlLocation, e.Message));
                    }

                    return;
                }

                string errorMessage = null;
                // The validator checks the root element name as well as the schema; a failure
                // keeps the defaults.
                if (new XmlValidator(XName.Get(E.UrlRedirectionPolicy, NS.UrlRedirection), _namespaceTable).Validate(redirectionDocument, out errorMessage) == false)
                {
                    Logger.Write(LogSeverity.Error, _thisClassName,
                        String.Format("Failed to load URL redirection settings from file '{0}': {1}", _urlRedirectionSettingsXmlLocation, errorMessage));
                    return;
                }

                Logger.Write(LogSeverity.Info, _thisClassName,
                    String.Format("URL redirection settings defined in xml file '{0}'.", _urlRedirectionSettingsXmlLocation));

                // The element and attribute are read without null checks, relying on the
                // validation above to guarantee them.
                XElement urlWhitelistElement = redirectionDocument.Root.Element(XName.Get(E.Whitelist, NS.UrlRedirection));

                // UrlProtection="true" means protection is on. For example, UrlProtection="false"
                // allows every redirect, and the Domain elements are then not read.
                AllowAnyUrlRedirection = !(bool)urlWhitelistElement.Attribute(A.UrlProtection);

                if (AllowAnyUrlRedirection == false)
                {
                    // The text of each Domain element is normalized, and entries that fail to
                    // normalize are dropped.
                    IEnumerable<XElement> domainElements = urlWhitelistElement.Elements(XName.Get(E.Domain, NS.UrlRedirection));
                    DomainWhitelist.AddRange(domainElements
                        .Select(url => GetDomainFromUrl(url.Value))
                        .Where(domain => domain != null));
                }
            }

            /// <summary>
            /// Local names of the elements in the settings namespace.
            /// </summary>
            private static class E
            {
                public const string UrlRedirectionPolicy = "UrlRedirectionPolicy";

                public const string Whitelist = "Whitelist";
                public const string Domain = "Domain";
            }

            /// <summary>
            /// Attribute names, which are not namespace-qualified.
            /// </summary>
            private static class A
            {
                public const string UrlProtection = "UrlProtection";
            }

            /// <summary>
            /// The single namespace that the elements and the schema table share.
            /// </summary>
            private static class NS
            {
                public const string UrlRedirection = "http://schemas.sap.com/VE/UrlRedirection/2014/Feb";
            }
        }
    }
}
