namespace SAP.VE.FileTransfer
{
    /// <summary>
    /// The URL-redirection policy that downloads follow.
    /// </summary>
    interface IDownloadContext
    {
        bool AllowAnyUrlRedirection { get; }
        bool IsAllowedUrlRedirection(string sourceUri, string targetUri);
    }
}
