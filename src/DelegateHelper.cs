using System;
using System.Threading;

namespace SAP.VE.FileTransfer
{
    static class DelegateHelper
    {
        /// <summary>
        /// Reads the event's handlers once, so a handler removed on another thread meanwhile cannot
        /// leave a null to call, and calls them if there are any.
        /// </summary>
        public static void Invoke<T>(ref T handler, Action<T> call) where T : class
        {
            T handlers = Volatile.Read(ref handler);
            if (handlers != null) call(handlers);
        }
    }
}
