/*
 * Each request is accepted on a background thread and answered on a thread-pool thread. The slow
 * responses share one release event, and Dispose ends both the waiting and the accepting.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SAP.VE.FileTransfer.Tests
{
    /// <summary>
    /// Serves the tests on this machine's loopback, under two host names (two domains to the
    /// redirection policy): /files/NAME answers NAME's bytes, /redirect/N/NAME answers a redirect
    /// down to /redirect/0/NAME, which redirects to /files/NAME, /away/NAME redirects to
    /// /files/NAME on the other host name, /slow/NAME waits for Release first, and anything else
    /// is 404.
    /// </summary>
    public sealed class TestHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly ManualResetEvent _slowReleased = new ManualResetEvent(false);
        private readonly int _port;

        public TestHttpServer()
        {
            // Binding a TCP listener to port 0 makes the system pick a free port, which is read
            // and freed for the HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // Both prefixes use the same port, so the one listener answers under either host name.
            _listener.Prefixes.Add(Url("127.0.0.1", ""));
            _listener.Prefixes.Add(Url("localhost", ""));
            _listener.Start();
            // A background thread does not keep the test process alive.
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public string Url(string path) { return Url("127.0.0.1", path); }

        public string Url(string host, string path) { return string.Format("http://{0}:{1}/{2}", host, _port, path); }

        public static byte[] Content(string name) { return Encoding.UTF8.GetBytes("content of " + name); }

        public void ReleaseSlow() { _slowReleased.Set(); }

        private void Listen()
        {
            // Handing each request to the pool keeps a waiting /slow request from blocking other
            // requests. GetContext throws once the listener is closed, which ends the loop.
            try
            {
                while (true) ThreadPool.QueueUserWorkItem(Serve, _listener.GetContext());
            }
            catch (Exception)
            {
                // The listener was closed.
            }
        }

        private void Serve(object state)
        {
            var context = (HttpListenerContext)state;
            // For example, "/redirect/2/a" gives ["redirect", "2", "a"].
            string[] path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
            HttpListenerResponse response = context.Response;
            string host = context.Request.Url.Host;

            if (path[0] == "files" || path[0] == "slow")
            {
                if (path[0] == "slow") _slowReleased.WaitOne();
                byte[] content = Content(path[1]);
                response.OutputStream.Write(content, 0, content.Length);
            }
            else if (path[0] == "redirect")
            {
                int count = int.Parse(path[1]);
                // Each hop keeps the request's host and lowers the count. For example,
                // redirect/2/a goes to redirect/1/a, then redirect/0/a, then files/a: three
                // redirects in all.
                response.Redirect(count == 0 ? Url(host, "files/" + path[2]) : Url(host, "redirect/" + (count - 1) + "/" + path[2]));
            }
            else if (path[0] == "away")
            {
                response.Redirect(Url(host == "localhost" ? "127.0.0.1" : "localhost", "files/" + path[1]));
            }
            else
            {
                response.StatusCode = 404;
            }
            response.Close();
        }

        public void Dispose()
        {
            // Setting the event first lets any /slow request still waiting finish, instead of
            // holding its pool thread.
            _slowReleased.Set();
            _listener.Close();
        }
    }
}
