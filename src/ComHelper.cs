using System;
using System.Reflection;
using Microsoft.Win32;

namespace SAP.VE.FileTransfer
{
    /// <summary>
    /// Provides methods for COM in-proc and local server registration and unregistration
    /// </summary>
    class ComHelper
    {
        /// <summary>
        /// Register COM local server
        /// </summary>
        /// <param name="type">The type to be registered</param>
        public static void RegisterLocalServer(Type type)
        {
            // The CLSID key is opened for writing and must already exist; this method only adjusts
            // it to point at this executable as a local server.
            using (RegistryKey clsidRootRegKey = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + type.GUID.ToString("B"), true))
            {
                // clean up possible historical registrations as in-proc server
                clsidRootRegKey.DeleteSubKeyTree("InprocServer32");

                // LocalServer32's default value is the path COM launches when a client activates
                // this class out of process.
                using (RegistryKey localServerRegKey = clsidRootRegKey.CreateSubKey("LocalServer32"))
                {
                    // declare it as DefaultValue
                    localServerRegKey.SetValue("", Assembly.GetExecutingAssembly().Location, RegistryValueKind.String);
                }
            }
        }

        /// <summary>
        /// Unregister COM local server
        /// </summary>
        /// <param name="type">The type to be unregistered</param>
        public static void UnregisterLocalServer(Type type)
        {
            // Removes the whole CLSID key, including LocalServer32 and any other subkeys under it.
            Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\" + type.GUID.ToString("B"));
        }
    }
}
