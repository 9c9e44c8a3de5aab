/*
 * Drives DownloadManager against a local test HTTP server. The tests cover creation events,
 * argument checks, a group's life from Active to Closed with its summed counters, failure logging,
 * cancelling a queued task, and the redirection limit and policy. Each test waits by polling a
 * status with a 20-second cap, since tasks end on the dispatcher's thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace SAP.VE.FileTransfer.Tests
{
    /// <summary>
    /// Through DownloadManager in the container as ComServer composes it, with one parallel
    /// download and at most two redirections.
    /// </summary>
    public class DownloadTests : ContainerTest
    {
        private readonly TestHttpServer _server = new TestHttpServer();
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder, and
        /// file-existence checks see only that test's downloads.
        /// </summary>
        private readonly string _folder = Path.Combine(TestRoot, "downloads", Guid.NewGuid().ToString("N"));
        private readonly DownloadManager _manager;

        public DownloadTests()
        {
            Directory.CreateDirectory(_folder);
            Directory.CreateDirectory(Path.GetDirectoryName(Settings._settingsFileLocation));
            // This runs after the base constructor has composed the container and before the
            // manager is created.
            File.WriteAllText(Settings._settingsFileLocation,
                "<Settings xmlns='http://schemas.sap.com/VE/FileTransfer/Settings/2014/March'>" +
                "<MaxParallelDownloadTaskCount>1</MaxParallelDownloadTaskCount><MaxDownloadRedirectionCount>2</MaxDownloadRedirectionCount></Settings>");
            _manager = new DownloadManager();
        }

        public override void Dispose()
        {
            // The server is disposed before the base stops the dispatcher.
            _server.Dispose();
            base.Dispose();
        }

        private IDownloadTask Download(string path)
        {
            IDownloadTask task = _manager.CreateDownloadTask(_server.Url(path), _folder);
            task.Start();
            return task;
        }

        private static DownloadTaskStatus WaitForEnd(IDownloadTask task)
        {
            // Succeeded, Failed and Cancelled are the last three enum values, so >= Succeeded
            // means that the task has ended.
            Assert.True(SpinWait.SpinUntil(() => task.Status >= DownloadTaskStatus.Succeeded, 20000), "the task did not end");
            return task.Status;
        }

        [Fact]
        public void The_manager_supports_http_and_announces_what_it_creates()
        {
            var created = new List<object>();
            _manager.DownloadTaskGroupCreated += (manager, createdGroup) => created.Add(createdGroup);
            _manager.DownloadTaskCreated += (manager, createdTask) => created.Add(createdTask);

            Assert.True(_manager.IsProtocolSupported(_server.Url("files/a")));
            Assert.False(_manager.IsProtocolSupported("ftp://example.org/a"));
            // An empty URI throws rather than returning false.
            Assert.Throws<ArgumentException>(() => _manager.IsProtocolSupported(""));

            IDownloadTaskGroup taskGroup = _manager.CreateDownloadTaskGroup("group");
            IDownloadTask task = _manager.CreateDownloadTask(_server.Url("files/a"), _folder);
            // Both events have fired by the time the create calls return, and in creation order.
            Assert.Equal(new object[] { taskGroup, task }, created);
            Assert.Equal("group", taskGroup.Name);

            Assert.Throws<ArgumentException>(() => _manager.CreateDownloadTask("", _folder));
            Assert.Throws<ArgumentException>(() => _manager.CreateDownloadTask(_server.Url("files/a"), ""));
            Assert.Throws<ArgumentException>(() => _manager.CreateDownloadTask("ftp://example.org/a", _folder));
            // The refused calls announce nothing, so only the two earlier creations are recorded.
            Assert.Equal(2, created.Count);
        }

        [Fact]
        public void A_group_of_two_downloads_saves_both_files_and_closes_with_their_counters()
        {
            IDownloadTaskGroup taskGroup = _manager.CreateDownloadTaskGroup("group");
            var statuses = new List<DownloadTaskGroupStatus>();
            taskGroup.StatusChanged += (g, oldStatus, newStatus) => statuses.Add(newStatus);
            var tasks = new[] { _manager.CreateDownloadTask(_server.Url("files/a.bin"), _folder), _manager.CreateDownloadTask(_server.Url("files/b.bin"), _folder) };

            foreach (IDownloadTask task in tasks) task.AddToGroup(taskGroup);
            foreach (IDownloadTask task in tasks) task.Start();
            // A started task is no longer Created, so a second Start throws.
            Assert.Throws<InvalidOperationException>(() => tasks[0].Start());
            taskGroup.Close();
            Assert.Throws<InvalidOperationException>(() => taskGroup.Close());
            // After Close, neither a second Close nor adding a task is allowed.
            Assert.Throws<InvalidOperationException>(() => _manager.CreateDownloadTask(_server.Url("files/c.bin"), _folder).AddToGroup(taskGroup));

            Assert.True(SpinWait.SpinUntil(() => taskGroup.Status == DownloadTaskGroupStatus.Closed, 20000), "the group did not close");
            // Only two changes reach the handler: Active once tasks were added and started, and
            // Closed after the last one ended.
            Assert.Equal("Active Closed", string.Join(" ", statuses));
            foreach (IDownloadTask task in tasks) Assert.Equal(DownloadTaskStatus.Succeeded, task.Status);
            Assert.Equal(TestHttpServer.Content("a.bin"), File.ReadAllBytes(Path.Combine(_folder, "a.bin")));
            Assert.Equal(Path.Combine(_folder, "b.bin"), tasks[1].LocalFilePath);
            Assert.Equal(TestHttpServer.Content("b.bin"), File.ReadAllBytes(tasks[1].LocalFilePath));

            DownloadTaskGroupInstrumentationCounters counters = ((IDownloadTaskGroupInstrumentation)taskGroup).Counters;
            Assert.Equal(2, counters.TotalTaskCount);
            Assert.Equal(2, counters.SucceededTaskCount);
            // This assumes that a.bin and b.bin have the same length.
            Assert.Equal(TestHttpServer.Content("a.bin").Length * 2, counters.TotalContentSize);
            Assert.Equal(TestHttpServer.Content("a.bin").Length, ((IDownloadTaskInstrumentation)tasks[0]).Counters.ContentSize);
        }

        [Fact]
        public void A_group_that_ran_no_task_closes_at_once()
        {
            IDownloadTaskGroup taskGroup = _manager.CreateDownloadTaskGroup("empty");
            taskGroup.Close();
            // With no tasks, Close moves the group to Closed before returning.
            Assert.Equal(DownloadTaskGroupStatus.Closed, taskGroup.Status);
        }

        [Fact]
        public void A_missing_file_fails_and_is_logged()
        {
            Assert.Equal(DownloadTaskStatus.Failed, WaitForEnd(Download("missing/a.bin")));
            // The line comes from the catch in DownloadTaskBase.Run; Error passes every configured
            // level.
            Assert.Contains("Download of '" + _server.Url("missing/a.bin") + "' failed", ReadLog());
        }

        [Fact]
        public void A_cancelled_queued_task_ends_cancelled_and_frees_its_place_for_the_next()
        {
            IDownloadTask slow = Download("slow/a.bin");
            // With one parallel download, the slow task holds the only slot until ReleaseSlow.
            Assert.True(SpinWait.SpinUntil(() => slow.Status == DownloadTaskStatus.InProgress, 10000));
            IDownloadTask queued = Download("files/b.bin");
            queued.Cancel();
            // Cancel ends a queued task at once, without waiting for the dispatcher.
            Assert.Equal(DownloadTaskStatus.Cancelled, queued.Status);

            _server.ReleaseSlow();
            Assert.Equal(DownloadTaskStatus.Succeeded, WaitForEnd(slow));
            // Time for the dispatcher to pass over the cancelled task before the next one comes.
            Thread.Sleep(500);
            // c.bin succeeding shows that the skipped task did not keep the slot.
            Assert.Equal(DownloadTaskStatus.Succeeded, WaitForEnd(Download("files/c.bin")));
            // The cancelled task never ran, so no file was created for it.
            Assert.False(File.Exists(Path.Combine(_folder, "b.bin")));
        }

        [Fact]
        public void Redirects_are_followed_within_the_domain_and_up_to_the_configured_count()
        {
            IDownloadTask redirected = Download("redirect/1/a.bin");
            Assert.Equal(DownloadTaskStatus.Succeeded, WaitForEnd(redirected));
            // Two redirections, equal to the configured limit, are still followed.
            Assert.Equal(2, ((IDownloadTaskInstrumentation)redirected).Counters.RedirectionCount);
            Assert.Equal(TestHttpServer.Content("a.bin"), File.ReadAllBytes(Path.Combine(_folder, "a.bin")));

            Assert.Equal(DownloadTaskStatus.Failed, WaitForEnd(Download("redirect/2/b.bin")));
            Assert.Equal(DownloadTaskStatus.Failed, WaitForEnd(Download("away/c.bin")));
            // Per the test's name, redirect/2 goes past the limit and away/ leaves the domain. The
            // check throws before File.Create, so no c.bin is written.
            Assert.False(File.Exists(Path.Combine(_folder, "c.bin")));
        }
    }
}
