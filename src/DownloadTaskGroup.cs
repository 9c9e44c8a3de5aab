/*
 * Tracks a named group of download tasks through a group status (Created, Active, Suspended,
 * Closed) and gathers their instrumentation into group counters. AddTask raises a live-task count
 * and subscribes to the task's StatusChanged event. Task_StatusChanged then moves the group status
 * and counts queued and finished tasks. For each finished task it adds the task's counters to
 * running sums and unsubscribes from it. The group becomes Closed only once Close has been called
 * and no live task remains, whichever comes last; that transition stops the group stopwatch and
 * turns the sums into averages. Changes are raised through StatusChanged, which the class also
 * declares as its COM event source.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace SAP.VE.FileTransfer
{

    [ComSourceInterfaces(typeof(IDownloadTaskGroupProgressSink))]
    internal class DownloadTaskGroup : IDownloadTaskGroup, IDownloadTaskGroupInternal, IDownloadTaskGroupInstrumentation
    {
        /// <summary>
        /// Guards _status, IsClosed and the counter sums, which task threads may update at the same
        /// time.
        /// </summary>
        object _syncRoot = new object();

        /// <summary>
        /// Started when the first task is queued and stopped when the group becomes Closed; its
        /// elapsed milliseconds become GroupTotalDuration.
        /// </summary>
        Stopwatch _groupTotalDurationStopwatch = new Stopwatch();
        /// <summary>
        /// Tasks added but not yet finished: raised in AddTask, lowered when a task reaches
        /// Succeeded, Failed or Cancelled. It is read and changed through Interlocked because the
        /// decrement happens outside the lock.
        /// </summary>
        long _liveTaskCount = 0;

        DownloadTaskGroupStatus _status = DownloadTaskGroupStatus.Created;
        /// <summary>
        /// Holds task counts, plus sums of durations, speeds and sizes that UpdateCounters divides
        /// into averages once, when the group becomes Closed.
        /// </summary>
        DownloadTaskGroupInstrumentationCounters _counters;


        #region Public implementation of the IDownloadTaskGroup interface

        public string Name { get; private set; }
        public bool IsClosed { get; private set; }

        public DownloadTaskGroupStatus Status
        {
            get { return _status; }
            set
            {
                // Close and the last finishing task may both set Closed at once; the lock lets one
                // of them make the change. The event is fired outside it.
                DownloadTaskGroupStatus oldStatus;
                lock (_syncRoot)
                {
                    oldStatus = _status;
                    // Setting the current status again returns early without firing, so each real
                    // change is reported once.
                    if (oldStatus == value) return;
                    _status = value;

                    // The stop and the averaging happen inside the lock, so only the caller that
                    // makes the transition to Closed runs them.
                    if (_status == DownloadTaskGroupStatus.Closed)
                    {
                        _groupTotalDurationStopwatch.Stop();
                        UpdateCounters();
                    }
                }

                FireStatusChanged(oldStatus, value);
            }
        }

        public event DownloadTaskGroupStatusChangedEventHandler StatusChanged;

        /// <summary>
        /// Blocks further AddTask calls and throws if the group is already closed. With no live
        /// task it closes at once; otherwise the last task to finish closes it from
        /// Task_StatusChanged.
        /// </summary>
        public void Close()
        {
            lock (_syncRoot)
            {
                if (IsClosed) throw new InvalidOperationException("The task group is already closed.");
                IsClosed = true;
            }

            // Example: with two live tasks, Close only sets IsClosed; when the second task
            // finishes, its decrement reaches zero, it sees IsClosed and sets Closed.
            if (Interlocked.Read(ref _liveTaskCount) == 0) Status = DownloadTaskGroupStatus.Closed;
        }

        #endregion

        #region Public implementation of the IDownloadTaskGroupInternal interface

        /// <summary>
        /// The cast means only DownloadTaskBase tasks can be added; any other IDownloadTask throws
        /// InvalidCastException after it has already been counted.
        /// </summary>
        void IDownloadTaskGroupInternal.AddTask(IDownloadTask task)
        {
            // Under the lock, so Close cannot come between the check and the increment.
            lock (_syncRoot)
            {
                if (IsClosed) throw new InvalidOperationException(string.Format(
                    "Cannot add a task to the closed task group '{0}'.", Name));

                Interlocked.Increment(ref _liveTaskCount);
            }

            ((DownloadTaskBase)task).StatusChanged += new DownloadTaskStatusChangedEventHandler(Task_StatusChanged);
        }
        #endregion

        #region Public implementation of the IDownloadTaskGroupInstrumentation interface

        DownloadTaskGroupInstrumentationCounters IDownloadTaskGroupInstrumentation.Counters
        {
            get { return _counters; }
        }

        #endregion

        #region Auxiliary methods

        /// <summary>
        /// _status already starts as Created, so this assignment returns early in the setter and
        /// fires no event.
        /// </summary>
        public DownloadTaskGroup(string name)
        {
            Name = name;
            IsClosed = false;
            Status = DownloadTaskGroupStatus.Created;
        }

        /// <summary>
        /// Passes the event field by reference to DelegateHelper.Invoke, with a lambda that calls a
        /// handler with this group and the old and new group status.
        /// </summary>
        private void FireStatusChanged(DownloadTaskGroupStatus oldStatus, DownloadTaskGroupStatus newStatus)
        {
            DelegateHelper.Invoke<DownloadTaskGroupStatusChangedEventHandler>(ref StatusChanged,
                handler => handler(this, oldStatus, newStatus));
        }

        void Task_StatusChanged(IDownloadTask task, DownloadTaskStatus oldStatus, DownloadTaskStatus newStatus)
        {
            // A task that leaves Suspended makes the suspended group active again.
            if (oldStatus == DownloadTaskStatus.Suspended && Status == DownloadTaskGroupStatus.Suspended)
                Status = DownloadTaskGroupStatus.Active;

            switch (newStatus)
            {
                // TotalTaskCount counts every transition into Queued, and it is the divisor for
                // all averages. The first Queued task starts the group clock and makes the group
                // Active.
                case DownloadTaskStatus.Queued:
                    Interlocked.Increment(ref _counters.TotalTaskCount);

                    if (Status == DownloadTaskGroupStatus.Created)
                    {
                        _groupTotalDurationStopwatch.Start();
                        Status = DownloadTaskGroupStatus.Active;
                    }
                    break;
                // A single suspended task is enough to mark the whole group Suspended.
                case DownloadTaskStatus.Suspended:
                    Status = DownloadTaskGroupStatus.Suspended;
                    break;
                case DownloadTaskStatus.Succeeded:
                    Interlocked.Increment(ref _counters.SucceededTaskCount);
                    break;
                case DownloadTaskStatus.Cancelled:
                    Interlocked.Increment(ref _counters.CancelledTaskCount);
                    break;
                case DownloadTaskStatus.Failed:
                    Interlocked.Increment(ref _counters.FailedTaskCount);
                    break;
                default:
                    break;
            }
            
            // Only the three terminal statuses lead to unsubscribing, summing and the live-count
            // decrement.
            switch (newStatus)
            {
                case DownloadTaskStatus.Succeeded:
                case DownloadTaskStatus.Failed:
                case DownloadTaskStatus.Cancelled:

                    ((DownloadTaskBase)task).StatusChanged -= new DownloadTaskStatusChangedEventHandler(Task_StatusChanged);

                    // A task without instrumentation still counts as finished but adds nothing to
                    // the sums.
                    IDownloadTaskInstrumentation taskCounter = task as IDownloadTaskInstrumentation;
                    if (taskCounter != null)
                    {
                        DownloadTaskInstrumentationCounters counters = taskCounter.Counters;

                        lock (_syncRoot)
                        {
                            _counters.RedirectionCount += counters.RedirectionCount;
                            // Each TaskAverage field is a plain sum at this point; it holds an
                            // average only after UpdateCounters runs at Closed.
                            _counters.TaskAverageTotalDuration += counters.TotalDuration;
                            _counters.TaskAverageInQueueDuration += counters.InQueueDuration;
                            _counters.TaskAverageInProgressDuration += counters.InProgressDuration;
                            _counters.TaskAverageResponseDuration += counters.ResponseDuration;
                            _counters.TaskAverageDownloadDuration += counters.DownloadDuration;
                            _counters.TaskAverageDownloadSpeed += counters.AverageDownloadSpeed;
                            _counters.TotalContentSize += counters.ContentSize;
                        }
                    }

                    // Only the decrement that reaches zero can close the group, and only once
                    // IsClosed is set. Before Close, the group can sit at zero live tasks and stay
                    // Active or Suspended.
                    if (Interlocked.Decrement(ref _liveTaskCount) == 0)
                    {
                        if (IsClosed) Status = DownloadTaskGroupStatus.Closed;
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Runs under the lock during the transition to Closed. Example: three queued tasks with
        /// total durations 100, 200 and 300 sum to 600, which divides to a TaskAverageTotalDuration
        /// of 200.
        /// </summary>
        private void UpdateCounters()
        {
            _counters.GroupTotalDuration = _groupTotalDurationStopwatch.ElapsedMilliseconds;
            // A group that ran no task has no averages to take.
            if (_counters.TotalTaskCount == 0) return;
            _counters.TaskAverageTotalDuration /= _counters.TotalTaskCount;
            _counters.TaskAverageInQueueDuration /= _counters.TotalTaskCount;
            _counters.TaskAverageInProgressDuration /= _counters.TotalTaskCount;
            _counters.TaskAverageResponseDuration /= _counters.TotalTaskCount;
            _counters.TaskAverageDownloadDuration /= _counters.TotalTaskCount;
            _counters.TaskAverageDownloadSpeed /= _counters.TotalTaskCount;
        }

        #endregion
    }
}
