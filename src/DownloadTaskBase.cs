using System;
using System.Diagnostics;
using System.Threading;

namespace SAP.VE.FileTransfer
{
    /// <summary>
    /// The base of download tasks: the task's status and its way through the shared work item
    /// dispatcher. A protocol handler's task fills in the transfer itself.
    /// </summary>
    internal abstract class DownloadTaskBase : IDownloadTask, IWorkItem, IDownloadTaskInstrumentation
    {
        private static readonly string _thisClassName = typeof(DownloadTaskBase).Name;

        private readonly object _syncRoot = new object();
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private readonly Stopwatch _totalStopwatch = new Stopwatch();
        private readonly Stopwatch _inQueueStopwatch = new Stopwatch();
        private readonly Stopwatch _inProgressStopwatch = new Stopwatch();
        private DownloadTaskStatus _status = DownloadTaskStatus.Created;

        /// <summary>
        /// Filled by the transfer; the duration counters are set when the task ends.
        /// </summary>
        protected DownloadTaskInstrumentationCounters _counters;

        protected DownloadTaskBase(string uri, string localFolder)
        {
            Name = uri;
            LocalFolder = localFolder;
        }

        protected string LocalFolder { get; private set; }

        /// <summary>
        /// Raised on each change of status, on the thread that made the change.
        /// </summary>
        public event DownloadTaskStatusChangedEventHandler StatusChanged;

        #region IDownloadTask Members

        public DownloadTaskStatus Status { get { return _status; } }

        public string LocalFilePath { get; protected set; }

        public void AddToGroup(IDownloadTaskGroup taskGroup)
        {
            if (_status != DownloadTaskStatus.Created)
                throw new InvalidOperationException(string.Format("The task '{0}' has already been started.", Name));

            ((IDownloadTaskGroupInternal)taskGroup).AddTask(this);
        }

        public void Start()
        {
            lock (_syncRoot)
            {
                if (_status != DownloadTaskStatus.Created)
                    throw new InvalidOperationException(string.Format("The task '{0}' has already been started.", Name));

                _totalStopwatch.Start();
                _inQueueStopwatch.Start();
                SetStatus(DownloadTaskStatus.Queued);
            }

            CompContainer.Current.GetExportedValue<IWorkItemDispatcher>().EnqueueWorkItem(this);
        }

        /// <summary>
        /// A task that has not run yet ends Cancelled at once; a running one stops its transfer and
        /// then ends Cancelled. An ended task stays as it is.
        /// </summary>
        public void Cancel()
        {
            _cancellation.Cancel();

            lock (_syncRoot)
            {
                if (_status == DownloadTaskStatus.Created || _status == DownloadTaskStatus.Queued)
                    End(DownloadTaskStatus.Cancelled);
            }
        }

        #endregion

        #region IWorkItem Members

        public string Name { get; private set; }

        public bool IsCancelled { get { return _cancellation.IsCancellationRequested; } }

        public void Run()
        {
            lock (_syncRoot)
            {
                if (_status != DownloadTaskStatus.Queued) return;

                _inQueueStopwatch.Stop();
                _inProgressStopwatch.Start();
                SetStatus(DownloadTaskStatus.InProgress);
            }

            DownloadTaskStatus finalStatus;
            try
            {
                Download(_cancellation.Token);
                finalStatus = DownloadTaskStatus.Succeeded;
            }
            catch (Exception) when (_cancellation.IsCancellationRequested)
            {
                finalStatus = DownloadTaskStatus.Cancelled;
            }
            catch (Exception e)
            {
                Logger.Write(LogSeverity.Error, _thisClassName, string.Format("Download of '{0}' failed: {1}", Name, e.Message));
                finalStatus = DownloadTaskStatus.Failed;
            }

            lock (_syncRoot)
            {
                End(finalStatus);
            }
        }

        #endregion

        #region IDownloadTaskInstrumentation Members

        public DownloadTaskInstrumentationCounters Counters { get { return _counters; } }

        #endregion

        /// <summary>
        /// Fetches the file into LocalFolder, sets LocalFilePath and fills the transfer counters;
        /// throws when the download fails or the token is cancelled.
        /// </summary>
        protected abstract void Download(CancellationToken cancellationToken);

        private void End(DownloadTaskStatus finalStatus)
        {
            // The counters are complete before the final status is announced, since a group reads
            // them then.
            _totalStopwatch.Stop();
            _inQueueStopwatch.Stop();
            _inProgressStopwatch.Stop();
            _counters.TotalDuration = _totalStopwatch.ElapsedMilliseconds;
            _counters.InQueueDuration = _inQueueStopwatch.ElapsedMilliseconds;
            _counters.InProgressDuration = _inProgressStopwatch.ElapsedMilliseconds;

            SetStatus(finalStatus);
        }

        private void SetStatus(DownloadTaskStatus newStatus)
        {
            DownloadTaskStatus oldStatus = _status;
            _status = newStatus;
            DelegateHelper.Invoke(ref StatusChanged, handler => handler(this, oldStatus, newStatus));
        }
    }
}
