using System.Runtime.InteropServices;

namespace SAP.VE.FileTransfer
{
    /// <summary>
    /// Holds a lock on the server for as long as the object lives; the finalizer, which runs once
    /// the released object is collected, gives the lock back.
    /// </summary>
    [ComVisible(false)]
    public class ReferenceCountedObject
    {
        // The server that was locked, so the lock goes back to it even if the container changes.
        private readonly IComServer _server;

        public ReferenceCountedObject()
        {
            _server = CompContainer.Current.GetExportedValue<IComServer>();
            _server.Lock();
        }

        ~ReferenceCountedObject()
        {
            _server.Unlock();
        }
    }
}
