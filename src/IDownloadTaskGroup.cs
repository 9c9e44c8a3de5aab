using System.Runtime.InteropServices;

namespace SAP.VE.FileTransfer
{
    [ComVisible(true)]
    [Guid("6CDA851D-786F-4845-8CC5-E5E64226DB63")]
    public interface IDownloadTaskGroup
    {
        string Name { get; }
        bool IsClosed { get; }
        DownloadTaskGroupStatus Status { get; }

        /// <summary>
        /// No task can join afterwards; the group is Closed once its last task has ended.
        /// </summary>
        void Close();

        event DownloadTaskGroupStatusChangedEventHandler StatusChanged;
    }

    interface IDownloadTaskGroupInternal
    {
        void AddTask(IDownloadTask task);
    }

    [ComVisible(true)]
    public enum DownloadTaskGroupStatus
    {
        Created,
        Active,
        Suspended,
        Closed
    }

    [ComVisible(false)]
    public delegate void DownloadTaskGroupStatusChangedEventHandler(IDownloadTaskGroup taskGroup, DownloadTaskGroupStatus oldStatus, DownloadTaskGroupStatus newStatus);

    /// <summary>
    /// The StatusChanged event of a task group as COM clients receive it.
    /// </summary>
    [ComVisible(true)]
    [Guid("B651FCBF-4113-42FB-B723-151BFEBF5360")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IDownloadTaskGroupProgressSink
    {
        [DispId(1)]
        void StatusChanged(IDownloadTaskGroup taskGroup, DownloadTaskGroupStatus oldStatus, DownloadTaskGroupStatus newStatus);
    }

    [ComVisible(true)]
    [Guid("4854F7DB-7CC4-4805-BAB3-16299D97E8F4")]
    public interface IDownloadTaskGroupInstrumentation
    {
        DownloadTaskGroupInstrumentationCounters Counters { get; }
    }

    /// <summary>
    /// Counts of the group's tasks by how they ended, and the sums and averages of their counters:
    /// durations in milliseconds, sizes in bytes, speeds in bytes per second.
    /// </summary>
    [ComVisible(true)]
    public struct DownloadTaskGroupInstrumentationCounters
    {
        public int TotalTaskCount;
        public int SucceededTaskCount;
        public int FailedTaskCount;
        public int CancelledTaskCount;
        public int RedirectionCount;
        public long TotalContentSize;
        public long GroupTotalDuration;
        public long TaskAverageTotalDuration;
        public long TaskAverageInQueueDuration;
        public long TaskAverageInProgressDuration;
        public long TaskAverageResponseDuration;
        public long TaskAverageDownloadDuration;
        public double TaskAverageDownloadSpeed;
    }
}
