/*
 * Runs queued work items, each on its own new thread, with no more than a set number running at
 * once; all importers share one instance as a MEF part. EnqueueWorkItem adds to a concurrent queue
 * and releases one count on a queue semaphore. A dispatcher thread started in the constructor
 * waits for that count, then for a free slot on a second semaphore, and starts the next item that
 * is not cancelled. Each work thread returns its slot when Run ends. Stop sets an event that both
 * waits watch, ending the loop without waiting for running items.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel.Composition;
using System.Threading;

namespace SAP.VE.FileTransfer
{
    [Export(typeof(IWorkItemDispatcher))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class WorkItemDispatcher : IWorkItemDispatcher
    {
        #region Private data members

        private static readonly string _thisClassName = typeof(WorkItemDispatcher).Name;

        private readonly AutoResetEvent _needToStopEvent;
        private readonly Semaphore _workItemThreadsSemaphore;
        private readonly Semaphore _workItemQueueSemaphore;
        private readonly ConcurrentQueue<IWorkItem> _queue = new ConcurrentQueue<IWorkItem>();
        /// <summary>
        /// The constructor overwrites this with the settings value.
        /// </summary>
        private int _maxWorkItemThreadCount = 8;

        #endregion

        #region Construction and related methods

        [ImportingConstructor]
        private WorkItemDispatcher(ISettings downloadSettings)
        {
            _maxWorkItemThreadCount = downloadSettings.MaxParallelDownloadTaskCount;
            _needToStopEvent = new AutoResetEvent(false);
            _workItemQueueSemaphore = new Semaphore(0, int.MaxValue);
            // Starts with one free count per allowed parallel item; a count is taken per started
            // item and released when it ends.
            _workItemThreadsSemaphore = new Semaphore(_maxWorkItemThreadCount, int.MaxValue);

            // A new Thread is a foreground thread by default, so this loop keeps the process alive
            // until Stop ends it.
            Thread dispatcherThread = new Thread(new ThreadStart(DispatcherThreadFunc));
            dispatcherThread.Start();
        }


        #endregion

        #region Implementation of the IWorkItemDispatcher

        public void EnqueueWorkItem(IWorkItem workItem)
        {
            _queue.Enqueue(workItem);
            Tracer.Write(LogSeverity.Verbose, _thisClassName, string.Format(
                "Enqueue work item '{0}', total work item count = {1}.", workItem.Name, _queue.Count));

            // The count is released only after the item is in the queue, so a wake-up always finds
            // that item there.
            _workItemQueueSemaphore.Release();
        }

        public void Stop()
        {
            Tracer.Write(LogSeverity.Verbose, _thisClassName, "Request to stop.");
            // An AutoResetEvent wakes one waiting thread and resets, so this signal is consumed
            // once by the dispatcher loop.
            _needToStopEvent.Set();
        }

        #endregion

        #region Auxiliary methods

        private void WorkItemFinished(IWorkItem workItem)
        {
            _workItemThreadsSemaphore.Release();
        }

        private void DispatcherThreadFunc()
        {
            Tracer.Write(LogSeverity.Verbose, _thisClassName, "Work item dispatcher started.");

            // The stop event is at index 0; when both handles are signaled, WaitAny returns the
            // lowest index, so stop wins.
            WaitHandle[] dispatcherWaitHandles = new WaitHandle[] { _needToStopEvent, _workItemQueueSemaphore };
            WaitHandle[] threadWaitHandles = new WaitHandle[] { _needToStopEvent, _workItemThreadsSemaphore };

            bool bNeedToStop = false;
            while (!bNeedToStop)
            {
                Tracer.Write(LogSeverity.Verbose, _thisClassName,
                    "Wait for stop request or new item in work item queue.");

                switch (WaitHandle.WaitAny(dispatcherWaitHandles))
                {
                    case 0:
                        Tracer.Write(LogSeverity.Verbose, _thisClassName, "Received stop request.");
                        bNeedToStop = true;
                        break;
                    case 1:
                        Tracer.Write(LogSeverity.Verbose, _thisClassName,
                            "New item in work item queue found. Wait for stop request or available thread.");

                        // A stop that arrives while waiting for a slot leaves the consumed queue
                        // count taken and the item still in the queue.
                        if (WaitHandle.WaitAny(threadWaitHandles) == 0) bNeedToStop = true;
                        else DispatchWorkItem();

                        break;

                    default:
                        break;
                }
            }

            Tracer.Write(LogSeverity.Verbose, _thisClassName, "Work item dispatcher finished.");
        }

        /// <summary>
        /// The queue wait in the dispatcher loop consumed one count; it is released first, and one
        /// count is then taken back for each dequeued item, so the semaphore keeps matching the
        /// queue length. The method starts at most one item per call; when it starts none, because
        /// every item left was cancelled, it gives the thread slot back.
        /// </summary>
        private void DispatchWorkItem()
        {
            _workItemQueueSemaphore.Release();

            // Example: the queue holds cancelled A then B, with count 2 before the loop's wait
            // took it to 1. The release brings it back to 2. A is dequeued, taking it to 1, and
            // dropped. B is dequeued, taking it to 0, and started.
            while (!_queue.IsEmpty)
            {
                IWorkItem workItem;
                if (_queue.TryDequeue(out workItem))
                {
                    _workItemQueueSemaphore.WaitOne();

                    if (!workItem.IsCancelled)
                    {
                        Thread thread = new Thread(new ParameterizedThreadStart(WorkItemThreadFunc));
                        Tracer.Write(LogSeverity.Verbose, _thisClassName, string.Format(
                            "Work item '{0}' dispatched.", workItem.Name));

                        // The slot taken in the dispatcher loop now belongs to this thread and is
                        // given back in WorkItemFinished.
                        thread.Start(workItem);

                        return;
                    }
                }
            }

            _workItemThreadsSemaphore.Release();
        }

        /// <summary>
        /// An InvalidOperationException from Run is swallowed; any other exception still passes
        /// through the finally, so the slot is released either way.
        /// </summary>
        private void WorkItemThreadFunc(object obj)
        {
            IWorkItem workItem = (IWorkItem)obj;

            Tracer.Write(LogSeverity.Verbose, _thisClassName, string.Format("Work item '{0}' started.", workItem.Name));

            try
            {
                workItem.Run();
            }
            catch (InvalidOperationException)
            {
                // IGNORE
            }
            finally
            {
                WorkItemFinished(workItem);
                Tracer.Write(LogSeverity.Verbose, _thisClassName, string.Format(
                    "Work item '{0}' finished, total work item count left = {1}.", workItem.Name, _queue.Count));
            }
        }

        #endregion
    }
}
