/*
 * COM-visible entry object that clients obtain through its class factory. It routes each URI by
 * scheme to a protocol handler exported into the composition container, delegates task creation to
 * that handler, and raises a COM event for every group or task it creates. Its static registration
 * hooks write or remove the LocalServer32 entries through ComHelper.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Runtime.InteropServices;

namespace SAP.VE.FileTransfer
{
    /// <summary>
    /// With no class interface, clients see only IDownloadManager, and the events go out through
    /// the IDownloadManagerSink source interface.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IDownloadManagerSink))]
    [Guid("92C51A7D-0BF8-4F75-A0F8-B52DE79F28F0")]
    [ComVisible(true)]
    public class DownloadManager : ReferenceCountedObject, IDownloadManager
    {
        /// <summary>
        /// Settings load each time an instance is built. The class factory reuses a live instance,
        /// so this runs only when a new manager is created.
        /// </summary>
        public DownloadManager()
        {
            ISettings settings = CompContainer.Current.GetExportedValue<ISettings>();
            settings.Load();
        }

        #region IDownloadManager Members
        /// <summary>
        /// Handlers are lazy exports: the metadata can be read without instantiating a handler, and
        /// an instance is created only on Value.
        /// </summary>
        private readonly IEnumerable<Lazy<IProtocolHandler, IProtocolHandlerMetadata>> _protocolHandlers = CompContainer.Current.GetExports<IProtocolHandler, IProtocolHandlerMetadata>();

        public bool IsProtocolSupported(string uri)
        {
            if (string.IsNullOrEmpty(uri))
                throw new ArgumentException("The uri parameter cannot be null or an empty string.", "uri");

            var uriInfo = new Uri(uri);
            string protocolName = uriInfo.Scheme; // e.g., file, folder, http, ftp

            return _protocolHandlers.Any(h => h.Metadata.ProtocolName == protocolName);
        }

        /// <summary>
        /// The event fires before the group is returned, so sinks see it before the caller does.
        /// </summary>
        public IDownloadTaskGroup CreateDownloadTaskGroup(string name)
        {
            var taskGroup = new DownloadTaskGroup(name);
            FireDownloadTaskGroupCreated(taskGroup);
            return taskGroup;
        }

        public IDownloadTask CreateDownloadTask(string uri, string localFolder)
        {
            if (string.IsNullOrEmpty(uri))
                throw new ArgumentException("The uri parameter cannot be null or an empty string.", "uri");

            if (string.IsNullOrEmpty(localFolder))
                throw new ArgumentException("The localFolder parameter cannot be null or an empty string.", "localFolder");

            var uriInfo = new Uri(uri);
            string protocolName = uriInfo.Scheme; // e.g., file, folder, http, ftp

            // SingleOrDefault throws when two handlers claim the same scheme; when none matches,
            // the null leads to the ArgumentException below.
            var protocolHandler = _protocolHandlers.Where(h => h.Metadata.ProtocolName == protocolName).
                Select(h => h.Value).SingleOrDefault();

            if (protocolHandler == null)
                throw new ArgumentException(String.Format("Unsupported protocol '{0}'.", protocolName), "uri");

            IDownloadTask task = protocolHandler.CreateDownloadTask(uri, localFolder);
            FireDownloadTaskCreated(task);
            return task;
        }

        #endregion

        #region IDownloadManager Events
        public event DownloadTaskGroupCreatedEventHandler DownloadTaskGroupCreated;

        public event DownloadTaskCreatedEventHandler DownloadTaskCreated;
        #endregion

        private void FireDownloadTaskGroupCreated(IDownloadTaskGroup taskGroup)
        {
            DelegateHelper.Invoke(ref DownloadTaskGroupCreated, handler => handler(this, taskGroup));
        }

        private void FireDownloadTaskCreated(IDownloadTask task)
        {
            DelegateHelper.Invoke(ref DownloadTaskCreated, handler => handler(this, task));
        }

        #region Com Registration

        /// <summary>
        /// The COM registration hooks run when the assembly is registered or unregistered. A
        /// failure prints the CLSID key path and the message to the console, then rethrows so that
        /// registration fails.
        /// </summary>
        [ComRegisterFunction]
        public static void Register(Type type)
        {
            try
            {
                ComHelper.RegisterLocalServer(type);
            }
            catch (Exception e)
            {
                Console.WriteLine(@"CLSID\" + type.GUID.ToString("B"));
                Console.WriteLine(e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Removes the type's entire CLSID key, not just LocalServer32.
        /// </summary>
        [ComUnregisterFunction]
        public static void Unregister(Type type)
        {
            try
            {
                ComHelper.UnregisterLocalServer(type);
            }
            catch (Exception e)
            {
                Console.WriteLine(@"CLSID\" + type.GUID.ToString("B"));
                Console.WriteLine(e.Message);
                throw e;
            }
        }

        #endregion

    }
}
