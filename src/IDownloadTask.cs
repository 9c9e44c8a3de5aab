using System.Runtime.InteropServices;

namespace SAP.VE.FileTransfer
{
    [ComVisible(true)]
    [Guid("C7B606F4-FAA0-40A7-8664-D8CEB6270541")]
    public interface IDownloadTask
    {
        DownloadTaskStatus Status { get; }

        /// <summary>
        /// The file that a succeeded task saved; null before then.
        /// </summary>
        string LocalFilePath { get; }

        /// <summary>
        /// Puts the task into a group; only before it is started.
        /// </summary>
        void AddToGroup(IDownloadTaskGroup taskGroup);

        void Start();
        void Cancel();
    }

    [ComVisible(true)]
    public enum DownloadTaskStatus
    {
        Created,
        Queued,
        InProgress,
        Suspended,
        Succeeded,
        Failed,
        Cancelled
    }

    [ComVisible(false)]
    public delegate void DownloadTaskStatusChangedEventHandler(IDownloadTask task, DownloadTaskStatus oldStatus, DownloadTaskStatus newStatus);

    [ComVisible(true)]
    [Guid("94EFAB72-9C62-40A2-95BE-F18E22849E0A")]
    public interface IDownloadTaskInstrumentation
    {
        DownloadTaskInstrumentationCounters Counters { get; }
    }

    /// <summary>
    /// Durations in milliseconds, sizes in bytes, speeds in bytes per second.
    /// </summary>
    [ComVisible(true)]
    public struct DownloadTaskInstrumentationCounters
    {
        public int RedirectionCount;
        public long TotalDuration;
        public long InQueueDuration;
        public long InProgressDuration;
        public long ResponseDuration;
        public long DownloadDuration;
        public long ContentSize;
        public double AverageDownloadSpeed;
    }
}
