/*
 * Checks the COM plumbing of DownloadManager in a freshly composed container: that its class
 * factory hands out one manager and refuses other requests, and that its registration functions
 * rewrite the class's registry key.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Xunit;

namespace SAP.VE.FileTransfer.Tests
{
    public class ComTests : ContainerTest
    {
        [Fact]
        public void The_class_factory_shares_one_manager_and_refuses_aggregation_and_other_interfaces()
        {
            var factory = new DownloadManagerClassFactory();
            Guid managerId = typeof(IDownloadManager).GUID;
            IntPtr first, second;

            // Both calls return S_OK, and the two pointers wrap the same object.
            Assert.Equal(0, factory.CreateInstance(IntPtr.Zero, ref managerId, out first));
            Assert.Equal(0, factory.CreateInstance(IntPtr.Zero, ref managerId, out second));
            Assert.Same(Marshal.GetObjectForIUnknown(first), Marshal.GetObjectForIUnknown(second));

            // A non-null outer unknown asks for aggregation.
            COMException aggregation = Assert.Throws<COMException>(() => factory.CreateInstance(first, ref managerId, out second));
            Assert.Equal(Win32.CLASS_E_NOAGGREGATION, aggregation.HResult);
            Guid otherId = typeof(IDownloadTask).GUID;
            // ThrowsAny accepts any exception type that carries E_NOINTERFACE; only its HResult is
            // checked.
            Exception otherInterface = Assert.ThrowsAny<Exception>(() => factory.CreateInstance(IntPtr.Zero, ref otherId, out second));
            Assert.Equal(Win32.E_NOINTERFACE, otherInterface.HResult);
        }

        [Fact]
        public void Registration_makes_the_class_a_local_server_and_unregistration_removes_it()
        {
            string classKey = @"CLSID\" + typeof(DownloadManager).GUID.ToString("B");
            // The InprocServer32 key is created first, as regasm leaves it, so the test can see
            // Register remove it.
            Registry.ClassesRoot.CreateSubKey(classKey + @"\InprocServer32").Dispose();

            DownloadManager.Register(typeof(DownloadManager));
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(classKey))
            {
                Assert.Null(key.OpenSubKey("InprocServer32"));
                // The default value of LocalServer32 is the path of the server's own assembly.
                Assert.Equal(typeof(DownloadManager).Assembly.Location, key.OpenSubKey("LocalServer32").GetValue(""));
            }

            DownloadManager.Unregister(typeof(DownloadManager));
            // Unregister removes the whole CLSID key, not just its subkeys.
            Assert.Null(Registry.ClassesRoot.OpenSubKey(classKey));
        }
    }
}
