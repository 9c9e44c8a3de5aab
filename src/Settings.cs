/*
 * Supplies the logging levels and download limits, as one MEF part that all importers share. Load
 * reads an XML settings file from the user's application-data folder; if the file is missing, it
 * first writes the embedded default settings there. It then validates the file against the
 * embedded schema and copies each element present over the built-in defaults. A read or validation
 * failure is logged and leaves the defaults in place. The properties only return fields, so reads
 * before Load see the defaults.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using System.Collections.Generic;


namespace SAP.VE.FileTransfer
{
    [Export(typeof(ISettings))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class Settings : ISettings
    {
        #region Private data members

        /// <summary>
        /// Used as the source name in every log entry this class writes.
        /// </summary>
        private static readonly string _thisClassName = typeof(Settings).Name;


        /// <summary>
        /// Manifest resource names of the schema and of the default settings document inside this
        /// assembly.
        /// </summary>
        private const string _settingsSchemaResourceName = @"SAP.VE.FileTransfer.Schemas.Settings.xsd";
        private const string _defaultSettingsXmlResourceName = @"SAP.VE.FileTransfer.Schemas.DefaultSettings.xml";

        /// <summary>
        /// Built from the per-user application-data folder and two nested folder names, ending in
        /// Settings.xml.
        /// </summary>
        internal static readonly string _settingsFileLocation =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Path.Combine(@"SAP", Path.Combine(@"SAP 3D Visual Enterprise FileTransfer 1.0", @"Settings.xml")));

        /// <summary>
        /// Defaults, kept for any element that is absent or when the file cannot be loaded.
        /// </summary>
        private LogSeverity _loggerSeverityLevel = LogSeverity.Info;
        private LogSeverity _tracerSeverityLevel = LogSeverity.Info;
        private int _maxParallelDownloadTaskCount = 8;
        private int _maxDownloadRedirectionCount = 8;

        /// <summary>
        /// Maps the settings namespace to its schema resource; XmlValidator loads one schema per
        /// entry.
        /// </summary>
        private static readonly Dictionary<string, string> _namespaceTable = new Dictionary<string, string>()
        {
            { NS.Settings,  _settingsSchemaResourceName }
        };

        #endregion

        #region Public methods

        public void Load()
        {
            // If the file is missing and cannot be created, every default stays as it is.
            if (!SettingsFileExists()) return;

            XDocument settingsDoc = null;
            try
            {
                // DTDs are prohibited and no resolver is set, so the reader fetches no external
                // entity or resource.
                XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (XmlReader reader = XmlReader.Create(_settingsFileLocation, readerSettings))
                {
                    settingsDoc = XDocument.Load(reader);
                }
            }
            catch (XmlException ex)
            {
                Logger.Write(LogSeverity.Error, _thisClassName, string.Format("Failed to read settings from file '{0}': {1}",
                    _settingsFileLocation, ex.Message));
                return;
            }
            catch (IOException ex)
            {
                Logger.Write(LogSeverity.Error, _thisClassName, string.Format("Failed to read settings from file '{0}': {1}",
                    _settingsFileLocation, ex.Message));
                return;
            }

            string validationErrorMessage  = null;
            // The validator checks the root element name and then the schema; on failure its
            // message is logged and nothing is applied.
            bool isValid = (new XmlValidator(EName(E.Settings), _namespaceTable)).Validate(settingsDoc, out validationErrorMessage);
            if (!isValid)
            {
                Logger.Write(LogSeverity.Error, _thisClassName, string.Format(
                    "Failed to read settings from file '{0}': {1}", _settingsFileLocation, validationErrorMessage));
                return;
            }

            XElement settingsElem = null;

            settingsElem = settingsDoc.Root.Element(EName(E.LoggerSeverityLevel));
            if (settingsElem != null)
            {
                // The element text must name a LogSeverity member; Enum.Parse without the
                // ignore-case flag matches names case-sensitively.
                _loggerSeverityLevel = (LogSeverity)Enum.Parse(typeof(LogSeverity), (string)settingsElem);
            }

            settingsElem = settingsDoc.Root.Element(EName(E.TracerSeverityLevel));
            if (settingsElem != null)
            {
                _tracerSeverityLevel = (LogSeverity)Enum.Parse(typeof(LogSeverity), (string)settingsElem);
            }

            settingsElem = settingsDoc.Root.Element(EName(E.MaxParallelDownloadTaskCount));
            if (settingsElem != null)
            {
                // The explicit XElement-to-int conversion parses the element text as an XML
                // integer.
                _maxParallelDownloadTaskCount = (int)settingsElem;
                // Zero means one task per processor: on an 8-processor machine, 0 in the file
                // becomes 8.
                if (_maxParallelDownloadTaskCount == 0) _maxParallelDownloadTaskCount = Environment.ProcessorCount;
            }

            settingsElem = settingsDoc.Root.Element(EName(E.MaxDownloadRedirectionCount));
            if (settingsElem != null)
            {
                // Unlike the parallel count, zero is kept as given here.
                _maxDownloadRedirectionCount = (int)settingsElem;
            }
        }


        public LogSeverity LoggerSeverityLevel { get { return _loggerSeverityLevel; } }
        public LogSeverity TracerSeverityLevel { get { return _tracerSeverityLevel; } }
        public int MaxParallelDownloadTaskCount { get { return _maxParallelDownloadTaskCount; } }
        public int MaxDownloadRedirectionCount { get { return _maxDownloadRedirectionCount; } }
        
        #endregion

        #region Auxiliary methods

        /// <summary>
        /// True when the file already existed or was just written with the defaults.
        /// </summary>
        private static bool SettingsFileExists()
        {
            if (File.Exists(_settingsFileLocation)) return true;

            return CreateFileWithDefaultSettings();
        }
        
        
        /// <summary>
        /// Creates the folder, then copies the embedded default XML text into the settings file;
        /// FileMode.Create overwrites any file written since the existence check. Only IOException
        /// is caught and turned into false.
        /// </summary>
        private static bool CreateFileWithDefaultSettings()
        {
            try
            {
                // Creates any missing folders on the path and does nothing for folders that exist.
                Directory.CreateDirectory(Path.GetDirectoryName(_settingsFileLocation));

                using (FileStream fs = new FileStream(_settingsFileLocation, FileMode.Create, FileAccess.Write))
                {
                    using (StreamWriter writer = new StreamWriter(fs))
                    {
                        using (Stream stm = Assembly.GetExecutingAssembly().GetManifestResourceStream(_defaultSettingsXmlResourceName))
                        {
                            using (StreamReader reader = new StreamReader(stm))
                            {
                                writer.Write(reader.ReadToEnd());
                            }
                        }
                    }
                }

                return true;
            }
            catch (IOException ex)
            {
                Logger.Write(LogSeverity.Error, _thisClassName, 
                    string.Format("Failed to create the default settings file '{0}': {1}", _settingsFileLocation, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// All lookups go through this helper, because the setting elements are read in the
        /// settings namespace.
        /// </summary>
        private static XName EName(string elementLocalName)
        {
            return XName.Get(elementLocalName, NS.Settings);
        }

        /// <summary>
        /// Local names of the root element and of each setting element.
        /// </summary>
        private static class E
        {
            public const string Settings = "Settings";

            public const string LoggerSeverityLevel = "LoggerSeverityLevel";
            public const string TracerSeverityLevel = "TracerSeverityLevel";
            public const string MaxParallelDownloadTaskCount = "MaxParallelDownloadTaskCount";
            public const string MaxDownloadRedirectionCount = "MaxDownloadRedirectionCount";            
        }

        private static class NS
        {
            public const string Settings = @"http://schemas.sap.com/VE/FileTransfer/Settings/2014/March";
        }

        #endregion
    }
}
