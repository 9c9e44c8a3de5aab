/*
 * Checks Settings.Load against the XML file at Settings._settingsFileLocation. A missing file is
 * written from the defaults and then loaded, and a valid file's values are applied. A malformed
 * file leaves every default in place and logs an error. The loaded severity levels decide what
 * Logger writes to the log file and what Tracer sends to Trace listeners. Each test writes the
 * file before calling Load.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace SAP.VE.FileTransfer.Tests
{
    public class SettingsTests : ContainerTest
    {
        const string Namespace = "http://schemas.sap.com/VE/FileTransfer/Settings/2014/March";

        static void WriteSettings(string xml)
        {
            // The settings folder may not exist yet, and WriteAllText fails without it.
            Directory.CreateDirectory(Path.GetDirectoryName(Settings._settingsFileLocation));
            File.WriteAllText(Settings._settingsFileLocation, xml);
        }

        static string SettingsXml(string logger, string tracer, int parallel, int redirections)
        {
            // Level names are inserted as given, so callers can pass names that are not valid
            // severities.
            return string.Format("<Settings xmlns='{0}'><LoggerSeverityLevel>{1}</LoggerSeverityLevel>" +
                "<TracerSeverityLevel>{2}</TracerSeverityLevel><MaxParallelDownloadTaskCount>{3}</MaxParallelDownloadTaskCount>" +
                "<MaxDownloadRedirectionCount>{4}</MaxDownloadRedirectionCount></Settings>", Namespace, logger, tracer, parallel, redirections);
        }

        [Fact]
        public void A_missing_file_is_written_from_the_defaults_and_loaded()
        {
            File.Delete(Settings._settingsFileLocation);
            var settings = new Settings();
            settings.Load();

            XElement root = XDocument.Load(Settings._settingsFileLocation).Root;
            Assert.Equal(XName.Get("Settings", Namespace), root.Name);
            // The written file holds 8 parallel tasks. Load then yields Info for the logger and 8
            // redirections as defaults.
            Assert.Equal("8", root.Element(XName.Get("MaxParallelDownloadTaskCount", Namespace)).Value);
            Assert.Equal(LogSeverity.Info, settings.LoggerSeverityLevel);
            Assert.Equal(8, settings.MaxDownloadRedirectionCount);
        }

        [Fact]
        public void The_values_of_a_valid_file_are_applied_and_zero_parallel_tasks_means_one_per_processor()
        {
            WriteSettings(SettingsXml("Verbose", "Error", 0, 3));
            var settings = new Settings();
            settings.Load();

            Assert.Equal(LogSeverity.Verbose, settings.LoggerSeverityLevel);
            Assert.Equal(LogSeverity.Error, settings.TracerSeverityLevel);
            // A stored 0 maps to Environment.ProcessorCount, so a machine with 4 processors gets 4
            // parallel tasks.
            Assert.Equal(Environment.ProcessorCount, settings.MaxParallelDownloadTaskCount);
            Assert.Equal(3, settings.MaxDownloadRedirectionCount);
        }

        /// <summary>
        /// Three bad inputs: an unknown severity name "Loud", a wrong root element, and an unclosed
        /// root element. Each still holds MaxDownloadRedirectionCount 1, so seeing the default 8
        /// proves that no value from the file was applied, not even a valid one.
        /// </summary>
        [Theory]
        [InlineData("<Settings xmlns='" + Namespace + "'><LoggerSeverityLevel>Loud</LoggerSeverityLevel><MaxDownloadRedirectionCount>1</MaxDownloadRedirectionCount></Settings>")]
        [InlineData("<Options xmlns='" + Namespace + "'><MaxDownloadRedirectionCount>1</MaxDownloadRedirectionCount></Options>")]
        [InlineData("<Settings xmlns='" + Namespace + "'><MaxDownloadRedirectionCount>1</MaxDownloadRedirectionCount>")]
        public void A_bad_file_keeps_the_defaults_and_logs_an_error(string xml)
        {
            WriteSettings(xml);
            // The log is cleared first, so the asserted error must come from this Load.
            File.Delete(LogFileLocation);
            var settings = new Settings();
            settings.Load();

            Assert.Equal(8, settings.MaxDownloadRedirectionCount);
            Assert.Equal(LogSeverity.Info, settings.LoggerSeverityLevel);
            Assert.Contains("Error Settings: Failed to read settings from file", ReadLog());
        }

        [Fact]
        public void Logger_and_tracer_write_only_what_is_within_their_configured_levels()
        {
            WriteSettings(SettingsXml("Warning", "Error", 1, 1));
            // Loads the container's shared ISettings instance rather than a new Settings. The
            // asserts show that Logger and Tracer follow this instance.
            CompContainer.Current.GetExportedValue<ISettings>().Load();
            File.Delete(LogFileLocation);
            var trace = new StringWriter();
            var listener = new TextWriterTraceListener(trace);
            Trace.Listeners.Add(listener);
            try
            {
                // With the logger at Warning and the tracer at Error, each pair sends one message
                // at the configured level and one below it. Only the first of each pair is
                // expected to appear.
                Logger.Write(LogSeverity.Warning, "Test", "logged warning");
                Logger.Write(LogSeverity.Info, "Test", "logged info");
                Tracer.Write(LogSeverity.Error, "Test", "traced error");
                Tracer.Write(LogSeverity.Warning, "Test", "traced warning");
                // Flushed so that the StringWriter holds the text before the listener is removed.
                listener.Flush();
            }
            finally
            {
                // Removed in finally so the listener never stays in the process-wide
                // Trace.Listeners collection for later tests.
                Trace.Listeners.Remove(listener);
            }

            Assert.Contains("Warning Test: logged warning", ReadLog());
            Assert.DoesNotContain("logged info", ReadLog());
            Assert.Contains("Error Test: traced error", trace.ToString());
            Assert.DoesNotContain("traced warning", trace.ToString());
        }
    }
}
