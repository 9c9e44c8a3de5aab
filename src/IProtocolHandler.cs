namespace SAP.VE.FileTransfer
{
    /// <summary>
    /// Makes the download tasks of one URI scheme; exported with the ProtocolName metadata.
    /// </summary>
    public interface IProtocolHandler
    {
        IDownloadTask CreateDownloadTask(string uri, string localFolder);
    }

    public interface IProtocolHandlerMetadata
    {
        string ProtocolName { get; }
    }
}
