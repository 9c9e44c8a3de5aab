/*
 * The values the service reads: log and trace thresholds, parallel downloads and redirections.
 */
namespace SAP.VE.FileTransfer
{
    interface ISettings
    {
        void Load();

        LogSeverity LoggerSeverityLevel { get; }
        LogSeverity TracerSeverityLevel { get; }
        int MaxParallelDownloadTaskCount { get; }
        int MaxDownloadRedirectionCount { get; }
    }
}
