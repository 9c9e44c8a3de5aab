/*
 * Declares the Win32 and COM functions, constants, structures and interfaces a local COM server
 * uses. They cover registering and revoking class factories and active objects, resuming suspended
 * class objects, and running a thread message loop that posting WM_QUIT ends. The signatures and
 * field orders follow the native declarations, so marshaling depends on keeping them as they are.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal static class Win32 {
	/// <summary>
	/// Standard HRESULTs an IClassFactory implementation returns: aggregation refused, interface
	/// not supported, and success.
	/// </summary>
	public const int CLASS_E_NOAGGREGATION	= unchecked((int) 0x80040110);
	public const int E_NOINTERFACE			= unchecked((int) 0x80004002);
	public const int S_OK	   				= unchecked((int) 0x00000000);

	/// <summary>
	/// Tells COM which CLSID supplies the proxy/stub for an interface, for the calling process
	/// only.
	/// </summary>
	[DllImport("ole32.dll")]
	public static extern int CoRegisterPSClsid(ref Guid riid, ref Guid rclsid);

	/// <summary>
	/// Puts an object in the running object table; the returned handle is what RevokeActiveObject
	/// takes.
	/// </summary>
	[DllImport("oleaut32.dll")]
	internal static extern int RegisterActiveObject([MarshalAs(UnmanagedType.IUnknown)] object obj, ref Guid classId, RegisterActiveObject flags, out uint handle);

	[DllImport("oleaut32.dll")]
	internal static extern int RevokeActiveObject(uint handle, IntPtr reserved);

	/// <summary>
	/// Registers a class factory for a CLSID; the handle goes to CoRevokeClassObject. Registrations
	/// made with REGCLS.SUSPENDED stay inactive until CoResumeClassObjects.
	/// </summary>
	[DllImport("ole32.dll")]
	public static extern int CoRegisterClassObject(
		ref Guid classId,
		[MarshalAs(UnmanagedType.Interface)]IClassFactory classFactory,
		CLSCTX classContext,
		REGCLS flags,
		out uint handle
	);

	[DllImport("ole32.dll")]
	public static extern int CoRevokeClassObject(uint handle);
	
	[DllImport("ole32.dll")]
	public static extern int CoResumeClassObjects();

	/// <summary>
	/// Thread id a caller needs so that PostThreadMessage can reach the thread running the message
	/// loop.
	/// </summary>
	[DllImport("kernel32.dll")]
	internal static extern uint GetCurrentThreadId();
	
	/// <summary>
	/// Returns false once it retrieves WM_QUIT, which ends a GetMessage loop.
	/// </summary>
	[DllImport("user32.dll")]
	internal static extern bool GetMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

	[DllImport("user32.dll")]
	internal static extern bool TranslateMessage([In] ref MSG lpMsg);

	[DllImport("user32.dll")]
	internal static extern IntPtr DispatchMessage([In] ref MSG lpMsg);

    /// <summary>
    /// Posting WM_QUIT to the loop thread's id ends its GetMessage loop from another thread.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern bool PostThreadMessage(uint idThread, uint Msg, UIntPtr wParam, IntPtr lParam);

    internal const uint WM_QUIT					= 0x0012;
	/// <summary>
	/// Standard interface IIDs as strings, for building Guid values.
	/// </summary>
	internal const string IID_IClassFactory		= "00000001-0000-0000-C000-000000000046";
	internal const string IID_IUnknown			= "00000000-0000-0000-C000-000000000046";
	internal const string IID_IDispatch			= "00020400-0000-0000-C000-000000000046";
}

internal struct POINT
{
	public int X;
	public int Y;
	
	public POINT(int x, int y)
	{
		X = x;
		Y = y;
	}
}

/// <summary>
/// Native MSG layout; fields must stay in this order because the struct is marshaled with
/// sequential layout.
/// </summary>
internal struct MSG 
{
	public IntPtr   hWnd;
	public uint    message;
	public UIntPtr wParam;
	public IntPtr   lParam;
	public uint    time;
	public POINT    pt;
}

/// <summary>
/// ComImport under the standard IClassFactory IID makes this the COM interface itself; PreserveSig
/// returns each HRESULT as an int instead of throwing.
/// </summary>
[ComImport]
[ComVisible(false)]
[Guid("00000001-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IClassFactory
{
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int CreateInstance(
		IntPtr outerObject,
		ref Guid interfaceId,
		out IntPtr obj
	);
	[MethodImpl(MethodImplOptions.PreserveSig)]
	int LockServer(
		bool doLock
	);
}

/// <summary>
/// Strong keeps a reference to the registered object in the running object table; Weak does not.
/// </summary>
[Flags]
internal enum RegisterActiveObject : uint {
	Strong = 0,
	Weak = 1
}

[Flags]
internal enum CLSCTX : uint {
	INPROC_SERVER           = 0x00000001,
	INPROC_HANDLER          = 0x00000002,
	LOCAL_SERVER            = 0x00000004,
	INPROC_SERVER16         = 0x00000008,
	REMOTE_SERVER           = 0x00000010,
	INPROC_HANDLER16        = 0x00000020,
	RESERVED1               = 0x00000040,
	RESERVED2               = 0x00000080,
	RESERVED3               = 0x00000100,
	RESERVED4               = 0x00000200,
	NO_CODE_DOWNLOAD        = 0x00000400,
	RESERVED5               = 0x00000800,
	NO_CUSTOM_MARSHAL       = 0x00001000,
	ENABLE_CODE_DOWNLOAD    = 0x00002000,
	NO_FAILURE_LOG          = 0x00004000,
	DISABLE_AAA             = 0x00008000,
	ENABLE_AAA              = 0x00010000,
	FROM_DEFAULT_CONTEXT    = 0x00020000,
	ACTIVATE_32_BIT_SERVER  = 0x00040000,
	ACTIVATE_64_BIT_SERVER  = 0x00080000
}

[Flags]
internal enum REGCLS : uint 
{
	SINGLEUSE   = 0,       // class is registered as single use object
	MULTIPLEUSE = 1,       // class is registered as multi use object
	MULTI_SEPARATE = 2,    // class is registered as multi use, and will register all class context
	SUSPENDED   = 4,       // Begin this class in suspended mode
	SURROGATE   = 8        // Indicates that the application is a surrogate server
}
