// Stand-in for what these machines lack around the COM server: regasm (register, unregister),
// COM's activation of a local server, and a client of the download API. It works on the server's
// own assembly and on the Win32 stand-in (stubs/win32), whose CoCreateInstance reaches the class
// factory that the server registers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using SAP.VE.FileTransfer;

static class Program
{
    const int REGDB_E_CLASSNOTREG = unchecked((int)0x80040154);
    const uint CLSCTX_LOCAL_SERVER = 4;

    // Ends the process at once: Mono's Environment.Exit waits for the server's message loop,
    // which sits in native code.
    [DllImport("libc")]
    static extern void _exit(int status);

    [DllImport("ole32.dll")]
    static extern int CoCreateInstance(ref Guid classId, IntPtr outer, uint context, ref Guid interfaceId, out IntPtr obj);

    static readonly Type ServerClass = typeof(DownloadManager);
    static readonly string ClassKey = @"CLSID\" + ServerClass.GUID.ToString("B");

    static int Main(string[] args)
    {
        switch (args.FirstOrDefault())
        {
            case "register": return Register();
            case "unregister": return Unregister();
            case "download" when args.Length >= 3: return Download(args[1], args.Skip(2).ToArray());
            default:
                Console.Error.WriteLine("usage: ComHost register | unregister | download <folder> <url>...");
                return 2;
        }
    }

    static void CallMarkedMethod(Type attribute)
    {
        ServerClass.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
            .Single(method => method.IsDefined(attribute, false))
            .Invoke(null, new object[] { ServerClass });
    }

    static string LocalServerPath()
    {
        using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(ClassKey + @"\LocalServer32"))
        {
            return key == null ? null : (string)key.GetValue("");
        }
    }

    /// <summary>
    /// As regasm does: the class's key with an in-process server, then its own registration.
    /// </summary>
    static int Register()
    {
        Registry.ClassesRoot.CreateSubKey(ClassKey + @"\InprocServer32").Dispose();
        CallMarkedMethod(typeof(ComRegisterFunctionAttribute));
        Console.WriteLine("Registered {0}: LocalServer32 = {1}", ClassKey, LocalServerPath());
        return 0;
    }

    static int Unregister()
    {
        CallMarkedMethod(typeof(ComUnregisterFunctionAttribute));
        using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(ClassKey))
        {
            Console.WriteLine(key == null ? "Unregistered: {0} is gone." : "{0} is still there.", ClassKey);
        }
        return 0;
    }

    static int Download(string folder, string[] urls)
    {
        // As COM does: the class must be registered, and its local server is started when a
        // client asks for it.
        string serverPath = LocalServerPath();
        if (serverPath == null)
        {
            Console.Error.WriteLine("{0} has no LocalServer32: class not registered (0x{1:X8}).", ClassKey, REGDB_E_CLASSNOTREG);
            return 1;
        }
        MethodInfo entryPoint = Assembly.LoadFrom(serverPath).EntryPoint;
        new Thread(() => entryPoint.Invoke(null, new object[] { new string[0] })).Start();

        Guid classId = ServerClass.GUID;
        Guid interfaceId = typeof(IDownloadManager).GUID;
        IntPtr pointer;
        int hr;
        while ((hr = CoCreateInstance(ref classId, IntPtr.Zero, CLSCTX_LOCAL_SERVER, ref interfaceId, out pointer)) == REGDB_E_CLASSNOTREG)
            Thread.Sleep(100);
        Marshal.ThrowExceptionForHR(hr);

        var manager = (IDownloadManager)Marshal.GetObjectForIUnknown(pointer);
        manager.DownloadTaskGroupCreated += (sender, group) => Console.WriteLine("DownloadTaskGroupCreated: {0}", group.Name);
        manager.DownloadTaskCreated += (sender, task) => Console.WriteLine("DownloadTaskCreated: {0}", task.Status);

        var tasks = new List<KeyValuePair<string, IDownloadTask>>();
        foreach (string url in urls)
        {
            try
            {
                Console.WriteLine("{0}: protocol supported: {1}", url, manager.IsProtocolSupported(url));
                tasks.Add(new KeyValuePair<string, IDownloadTask>(url, manager.CreateDownloadTask(url, folder)));
            }
            catch (Exception e)
            {
                Console.WriteLine("{0}: refused: {1}", url, e.Message);
            }
        }

        IDownloadTaskGroup taskGroup = manager.CreateDownloadTaskGroup("download");
        var closed = new ManualResetEvent(false);
        taskGroup.StatusChanged += (group, oldStatus, newStatus) =>
        {
            Console.WriteLine("StatusChanged: {0} -> {1}", oldStatus, newStatus);
            if (newStatus == DownloadTaskGroupStatus.Closed) closed.Set();
        };
        foreach (var task in tasks) task.Value.AddToGroup(taskGroup);
        foreach (var task in tasks) task.Value.Start();
        taskGroup.Close();
        closed.WaitOne();

        foreach (var task in tasks)
            Console.WriteLine("{0}: {1} {2}", task.Key, task.Value.Status, task.Value.LocalFilePath);
        DownloadTaskGroupInstrumentationCounters counters = ((IDownloadTaskGroupInstrumentation)taskGroup).Counters;
        foreach (FieldInfo field in counters.GetType().GetFields())
            Console.WriteLine("{0} = {1}", field.Name, field.GetValue(counters));

        // Released as a client does; Mono never collects an object that has a COM wrapper, so the
        // server would not quit by itself, and the process ends here.
        Marshal.Release(pointer);
        Console.Out.Flush();
        _exit(0);
        return 0;
    }
}
