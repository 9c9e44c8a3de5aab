/*
 * Declares the COM-visible face of the download manager: its interface with a fixed GUID, the .NET
 * delegates of its two events, and the dispatch interface through which COM clients receive those
 * events. The delegates are hidden from COM, so COM clients get the events only as calls on the
 * sink.
 */
using System.Runtime.InteropServices;

namespace SAP.VE.FileTransfer
{
    [ComVisible(true)]
    [Guid("5EAA9EE1-3B92-497E-BF4B-4E34A8FAE12A")]
    public interface IDownloadManager
    {
        bool IsProtocolSupported(string uri);
        IDownloadTaskGroup CreateDownloadTaskGroup(string name);
        IDownloadTask CreateDownloadTask(string uri, string localFolder);

        event DownloadTaskGroupCreatedEventHandler DownloadTaskGroupCreated;
        event DownloadTaskCreatedEventHandler DownloadTaskCreated;
    }

    [ComVisible(false)]
    public delegate void DownloadTaskGroupCreatedEventHandler(IDownloadManager manager, IDownloadTaskGroup taskGroup);

    [ComVisible(false)]
    public delegate void DownloadTaskCreatedEventHandler(IDownloadManager manager, IDownloadTask task);

    /// <summary>
    /// The events of DownloadManager as COM clients receive them.
    /// </summary>
    [ComVisible(true)]
    [Guid("0F1A9AC6-F3EF-4E6A-BE68-6D97B249DC89")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IDownloadManagerSink
    {
        /// <summary>
        /// The DispIds are how a dispatch call on the sink picks the event.
        /// </summary>
        [DispId(1)]
        void DownloadTaskGroupCreated(IDownloadManager manager, IDownloadTaskGroup taskGroup);

        [DispId(2)]
        void DownloadTaskCreated(IDownloadManager manager, IDownloadTask task);
    }
}
