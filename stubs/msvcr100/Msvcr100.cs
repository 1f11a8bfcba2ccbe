// Stand-in for msvcr100.dll, the Windows C runtime, which is not on Linux: it points that import
// name at the machine's C library, which holds the same malloc, free and memmove. On Windows it
// changes nothing. Compiled into the library.
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal static class Msvcr100
{
	[ModuleInitializer]
	internal static void Register()
	{
		if( OperatingSystem.IsWindows() )
			return;
		NativeLibrary.SetDllImportResolver( typeof( Msvcr100 ).Assembly, Resolve );
	}

	static IntPtr Resolve( string name, Assembly assembly, DllImportSearchPath? path )
	{
		return name == "msvcr100.dll" ? NativeLibrary.Load( "libc.so.6" ) : IntPtr.Zero;
	}
}
