using System.Runtime.InteropServices;

// The native standard library's types that Module1 names, each an opaque block of the size
// that Module1's casts need.
namespace std
{
	[StructLayout( LayoutKind.Sequential, Size = 24 )]
	internal struct BoxVector { }

	[StructLayout( LayoutKind.Sequential, Size = 1 )]
	internal struct au { }

	[StructLayout( LayoutKind.Sequential, Size = 8 )]
	internal struct StreamPointer { }

	[StructLayout( LayoutKind.Sequential, Size = 24 )]
	internal struct AllocatorVector { }

	[StructLayout( LayoutKind.Sequential, Size = 1 )]
	internal struct NativeValueA { }

	[StructLayout( LayoutKind.Sequential, Size = 1 )]
	internal struct BoxAllocator { }

	[StructLayout( LayoutKind.Sequential, Size = 1 )]
	internal struct NativeValueC { }

	[StructLayout( LayoutKind.Sequential, Size = 8 )]
	internal struct _Iterator_base12 { }

	[StructLayout( LayoutKind.Sequential, Size = 8 )]
	internal struct _Container_base12 { }

	[StructLayout( LayoutKind.Sequential, Size = 1 )]
	internal struct _Nonscalar_ptr_iterator_tag { }
}
