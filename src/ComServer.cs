using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;


namespace SAP.VE.FileTransfer
{
    /// <summary>
    /// Shared so that the instance composed here and the one handed out by the container are the
    /// same object holding the lock count.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IComServer))]
    sealed class ComServer : IComServer
    {
        /// <summary>
        /// The local server main thread. Used to determine when to exit the process using PostThreadMessage
        /// </summary>
        uint _mainThreadId;

        /// <summary>
        /// Cookie corresponding to our registered class factory. Needs to revoke the class factories of our components when the last object is released
        /// </summary>
        uint _classFactoryCookie;

        /// <summary>
        /// _lockCount value greater than 0 must prevent the server from exiting
        /// </summary>
        int _lockCount;

        /// <summary>
        /// The timer used by the Garbage collector. 
        /// </summary>
        private Timer _gcTimer;

        #region Public methods

        /// <summary>
        /// Starts the execution of the server loop.
        /// </summary>
        public void Run()
        {
            // Before 
            Begin();

            // Server Loop
            RunMessageLoop();

            // After
            End();
        }

        #endregion

        #region private methods

        /// <summary>
        /// Order matters: the container must exist before the class factory can create a
        /// DownloadManager, and the thread id must be known before any Unlock can post the quit
        /// message.
        /// </summary>
        private void Begin()
        {
            // Needed to initialize things like IoC containers and COM related logic before anything else.
            InitializeCompositionContainer();

            // Needed to shutdown the server.
            InitializeThreadId();

            // Needed to create objects.
            RegisterClassFactory();

            // Background process to perform garbage collection.
            CreateGCTimer();

        }

        private void End()
        {
            // Revoked first so no new client can activate the class while the server is shutting
            // down.
            UnregisterClassFactory();

            DestroyGCTimer();

            // Stops queued download work before the process exits.
            CompContainer.Current.GetExportedValue<IWorkItemDispatcher>().Stop();

            // give the worker thread a chance to finish
            Thread.Sleep(1000);
        }

        void RunMessageLoop()
        {
            MSG message;
            // GetMessage returns false on WM_QUIT, which Unlock posts when the last lock is
            // released; the loop then ends and shutdown begins.
            while (Win32.GetMessage(out message, IntPtr.Zero, 0, 0))
            {
                Win32.TranslateMessage(ref message);
                Win32.DispatchMessage(ref message);
            }
        }

        private void CreateGCTimer()
        {
            // Forces a collection every 5 seconds so released COM wrappers are finalized and their
            // references dropped, letting the lock count reach zero.
            _gcTimer = new Timer(CollectGarbage, null, 5000, 5000);
        }

        private void DestroyGCTimer()
        {
            if (_gcTimer != null)
            {
                _gcTimer.Dispose();
                _gcTimer = null;
            }
        }

        void RegisterClassFactory()
        {
            Guid clsidDownloadManager = typeof(DownloadManager).GUID;

            // Suspend local server until we've hooked our class factories
            int hr = Win32.CoRegisterClassObject(ref clsidDownloadManager, new DownloadManagerClassFactory(), CLSCTX.LOCAL_SERVER, REGCLS.MULTIPLEUSE | REGCLS.SUSPENDED, out _classFactoryCookie);
            if (hr != 0)
                throw new ApplicationException(string.Format("CoRegisterClassObject failed with errorcode 0x{0}", hr.ToString("X")));

            // Any nonzero HRESULT, including success codes other than S_OK, is treated as failure.
            hr = Win32.CoResumeClassObjects();
            if (hr != 0)
            {
                // Something has gone wrong, so revoke our registered class factories
                if (_classFactoryCookie != 0)
                {
                    Win32.CoRevokeClassObject(_classFactoryCookie);
                    _classFactoryCookie = 0;
                }
                throw new ApplicationException(string.Format("CoResumeClassObjects failed with error 0x{0}", hr.ToString("X")));
            }
        }

        void UnregisterClassFactory()
        {
            if (_classFactoryCookie != 0)
            {
                Win32.CoRevokeClassObject(_classFactoryCookie);
                _classFactoryCookie = 0;
            }
        }

        void InitializeThreadId()
        {
            // Must run on the thread that later runs the message loop, because PostThreadMessage
            // targets this id.
            _mainThreadId = Win32.GetCurrentThreadId();
        }

        void CollectGarbage(object state)
        {
            System.GC.Collect();
        }

        internal void InitializeCompositionContainer()
        {
            // An aggregate catalog that combines multiple catalogs
            var catalog = new AggregateCatalog();
            catalog.Catalogs.Add(new AssemblyCatalog(Assembly.GetExecutingAssembly()));
            // Also scans the executable's folder, so protocol handlers and other parts can be
            // added as separate assemblies beside it.
            catalog.Catalogs.Add(new DirectoryCatalog(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)));

            // Create the CompositionContainer with the parts in the catalog; thread-safe, since
            // COM calls, the dispatcher and the work items use it from their own threads.
            var compositionContainer = new CompositionContainer(catalog, true);

            // Fill the imports of this object
            CompContainer.SetContainerProvider(() => compositionContainer);
            compositionContainer.ComposeParts(this);
            // Makes this instance available as an export so other parts get this server rather
            // than a new one.
            compositionContainer.ComposeExportedValue(this);
        }
        #endregion

        #region IComServer Members

        public int Lock()
        {
            // Returns the new count; thread-safe because COM calls may arrive on any thread.
            return Interlocked.Increment(ref _lockCount);
        }

        public int Unlock()
        {
            int count = Interlocked.Decrement(ref _lockCount);
            // Only the transition to zero posts the quit message; a later Lock cannot restart the
            // loop once it has ended.
            if (count == 0)
                Win32.PostThreadMessage(_mainThreadId, Win32.WM_QUIT, UIntPtr.Zero, IntPtr.Zero);

            return count;
        }

        #endregion
    }
}
