/*
 * Checks that ComServer.Run, started on a thread of its own, ends once the only DownloadManager
 * has been released and collected. It also checks that the work-item dispatcher stops running
 * queued items after that. WorkItem is a probe that only records whether Run was called.
 */
using System.Threading;
using Xunit;

namespace SAP.VE.FileTransfer.Tests
{
    public class ServerTests : ContainerTest
    {
        class WorkItem : IWorkItem
        {
            public bool HasRun;
            public string Name { get { return "probe"; } }
            public bool IsCancelled { get { return false; } }
            public void Run() { HasRun = true; }
        }

        [Fact]
        public void Run_ends_once_the_last_released_manager_is_collected()
        {
            var server = new ComServer();
            var serverThread = new Thread(server.Run);
            serverThread.Start();
            // Waits up to 10 s for the server to become the container's IComServer export before
            // any client is made.
            Assert.True(SpinWait.SpinUntil(() => CompContainer.Current.GetExportedValue<IComServer>() == server, 10000));

            // Made and dropped on a thread of its own, so that no stack still refers to it.
            var clientThread = new Thread(() => new DownloadManager());
            clientThread.Start();
            clientThread.Join();

            // Bounded at 30 s, so a loop that never ends fails the test instead of hanging it.
            Assert.True(serverThread.Join(30000), "the message loop did not end");

            var probe = new WorkItem();
            CompContainer.Current.GetExportedValue<IWorkItemDispatcher>().EnqueueWorkItem(probe);
            // A 500 ms grace period, long enough for a dispatcher that was still running to have
            // picked up the probe.
            Thread.Sleep(500);
            Assert.False(probe.HasRun, "the dispatcher still runs work items");
        }
    }
}
