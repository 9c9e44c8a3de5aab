/*
 * Class factory for DownloadManager. It gives every client the same instance while one is still
 * alive, holding it through a weak reference, so the next request after it has been collected
 * builds a new one. Aggregation is refused, and requests for IDownloadManager, IDispatch or
 * IUnknown all receive an IDownloadManager pointer.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace SAP.VE.FileTransfer
{
    class DownloadManagerClassFactory : IClassFactory
    {
        #region IClassFactory Members

        /// <summary>
        /// COM object to the DownloadManager
        /// </summary>
        private WeakReference _managerWeakReference;
        /// <summary>
        /// The lock makes the check-and-create step atomic, so concurrent calls cannot create two
        /// managers.
        /// </summary>
        private readonly object _managerWeakReferenceSyncRoot = new object();

        public int CreateInstance(IntPtr outerObject, ref Guid interfaceId, out IntPtr @object)
        {
            @object = IntPtr.Zero;

            // A non-null outer object means aggregation was requested, and that is refused.
            if (outerObject != IntPtr.Zero)
            {
                Marshal.ThrowExceptionForHR(Win32.CLASS_E_NOAGGREGATION);
            }

            // Look for the interfaces that we support
            if (interfaceId == typeof(IDownloadManager).GUID ||
                interfaceId == new Guid(Win32.IID_IDispatch) ||
                interfaceId == new Guid(Win32.IID_IUnknown))
            {
                DownloadManager manager;
                lock (_managerWeakReferenceSyncRoot)
                {
                    manager = _managerWeakReference == null ? 
                        null : 
                        (DownloadManager)_managerWeakReference.Target;

                    if (manager == null)
                    {
                        manager = new DownloadManager();
                        _managerWeakReference = new WeakReference(manager);
                    }

                    // The pointer is always for IDownloadManager, whichever of the three accepted
                    // IIDs was asked for.
                    @object = Marshal.GetComInterfaceForObject(manager, typeof(IDownloadManager));
                }
            }
            else
            {
                Marshal.ThrowExceptionForHR(Win32.E_NOINTERFACE);
            }

            return Win32.S_OK;
        }

        /// <summary>
        /// The flag is ignored and the call always succeeds.
        /// </summary>
        public int LockServer(bool doLock)
        {
            return Win32.S_OK;
        }

        #endregion
    }
}
