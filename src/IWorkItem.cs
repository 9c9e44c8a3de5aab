namespace SAP.VE.FileTransfer
{
    interface IWorkItem
    {
        string Name { get; }

        /// <summary>
        /// A cancelled item is skipped by the dispatcher instead of being run.
        /// </summary>
        bool IsCancelled { get; }

        void Run();
    }

    interface IWorkItemDispatcher
    {
        void EnqueueWorkItem(IWorkItem workItem);
        void Stop();
    }
}
