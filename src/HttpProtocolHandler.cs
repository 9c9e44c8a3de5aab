/*
 * Turns http URIs into download tasks. The handler is exported to MEF under the ProtocolName
 * "http" as a shared part, and it passes its imported redirection policy and settings to each
 * HttpDownloadTask it makes. A task's Download runs through DownloadTaskBase.Run with automatic
 * redirects turned off. It follows each 3xx response itself, checking it against the configured
 * limit and the policy. It then streams the final body into LocalFolder, under the name of the
 * last path segment, while filling the task's counters. Cancelling the token aborts the pending
 * request or closes the response, so the wait or the read throws.
 */
using System;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace SAP.VE.FileTransfer
{
    /// <summary>
    /// Shared means the container gives every importer the same handler; the metadata value is what
    /// IProtocolHandlerMetadata.ProtocolName exposes.
    /// </summary>
    [Export(typeof(IProtocolHandler))]
    [ExportMetadata("ProtocolName", "http")]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class HttpProtocolHandler : IProtocolHandler
    {
        private readonly IDownloadContext _downloadContext;
        private readonly ISettings _settings;

        [ImportingConstructor]
        public HttpProtocolHandler(IDownloadContext downloadContext, ISettings settings)
        {
            _downloadContext = downloadContext;
            _settings = settings;
        }

        /// <summary>
        /// Each call makes a new task in the Created state, and the handler keeps no reference to
        /// it.
        /// </summary>
        public IDownloadTask CreateDownloadTask(string uri, string localFolder)
        {
            return new HttpDownloadTask(uri, localFolder, _downloadContext, _settings);
        }
    }

    /// <summary>
    /// A GET that follows redirects itself, so that each one can be checked against the
    /// redirection policy and counted.
    /// </summary>
    internal class HttpDownloadTask : DownloadTaskBase
    {
        private readonly IDownloadContext _downloadContext;
        private readonly ISettings _settings;

        public HttpDownloadTask(string uri, string localFolder, IDownloadContext downloadContext, ISettings settings)
            : base(uri, localFolder)
        {
            _downloadContext = downloadContext;
            _settings = settings;
        }

        protected override void Download(CancellationToken cancellationToken)
        {
            // The stopwatch spans every request and redirect until the final response arrives, so
            // ResponseDuration includes the redirection round trips.
            Stopwatch responseStopwatch = Stopwatch.StartNew();
            // A malformed Name throws here, inside Run's try, so the task ends Failed.
            Uri uri = new Uri(Name);
            HttpWebResponse response = GetResponse(uri, cancellationToken);

            // Requests that end in an HTTP error status throw, so only success and redirection
            // statuses reach this point.
            while ((int)response.StatusCode >= 300)
            {
                Uri target = new Uri(uri, response.Headers[HttpResponseHeader.Location]);
                // The response is closed before the checks, so its connection is freed even when a
                // check throws.
                response.Close();

                // The count is checked before it is incremented. With a limit of 2, redirects at
                // counts 0 and 1 pass, and a third 3xx finds 2 and throws.
                if (_counters.RedirectionCount >= _settings.MaxDownloadRedirectionCount)
                    throw new WebException(string.Format("More than {0} redirection(s).", _settings.MaxDownloadRedirectionCount));

                if (!_downloadContext.IsAllowedUrlRedirection(uri.AbsoluteUri, target.AbsoluteUri))
                    throw new WebException(string.Format("The redirection from '{0}' to '{1}' is not allowed.", uri, target));

                _counters.RedirectionCount++;
                uri = target;
                response = GetResponse(uri, cancellationToken);
            }

            _counters.ResponseDuration = responseStopwatch.ElapsedMilliseconds;

            // The last segment is unescaped first, and GetFileName keeps only what follows any
            // separator this reveals. For example, "x%2Fa.bin" becomes "x/a.bin", which gives
            // "a.bin".
            string localFilePath = Path.Combine(LocalFolder, Path.GetFileName(Uri.UnescapeDataString(uri.Segments[uri.Segments.Length - 1])));
            Stopwatch downloadStopwatch = Stopwatch.StartNew();
            // Disposal runs in reverse order: file, body, registration, then response. While the
            // registration lives, a cancel closes the response so that a blocked Read ends.
            using (response)
            using (cancellationToken.Register(response.Close))
            using (Stream body = response.GetResponseStream())
            using (FileStream file = File.Create(localFilePath))
            {
                byte[] buffer = new byte[81920];
                int count;
                while ((count = body.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Checked after each read, so a cancel takes effect between chunks as well.
                    cancellationToken.ThrowIfCancellationRequested();
                    file.Write(buffer, 0, count);
                    _counters.ContentSize += count;
                }
            }

            _counters.DownloadDuration = downloadStopwatch.ElapsedMilliseconds;
            // The speed is in bytes per second; for example, 1,000,000 bytes in 0.5 s gives
            // 2,000,000. An empty body read in zero time gives NaN.
            _counters.AverageDownloadSpeed = _counters.ContentSize / downloadStopwatch.Elapsed.TotalSeconds;
            // Set only after the file is closed, so a task that throws earlier leaves
            // LocalFilePath null.
            LocalFilePath = localFilePath;
        }

        private static HttpWebResponse GetResponse(Uri uri, CancellationToken cancellationToken)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            // Without this, the framework would follow 3xx responses itself, and the policy and
            // the count would never see them.
            request.AllowAutoRedirect = false;

            // If the token is already cancelled, Register calls Abort at once. The registration
            // ends once the response is in hand, and Download's registration on the response takes
            // over from there.
            using (cancellationToken.Register(request.Abort))
            {
                return (HttpWebResponse)request.GetResponse();
            }
        }
    }
}
