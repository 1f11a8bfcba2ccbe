using System.Runtime.InteropServices;

namespace Microsoft.FlightSimulator.CrashTreeLib
{
	// The native tree's types. Module1 reaches them only through byte offsets and casts, so
	// each is an opaque block of the size that those offsets need, with 64-bit pointers.

	// Box (0), an int (24), the initialized byte (28), the sparse level count (32), nine
	// SparseTreeLevels (36), the dense rows (360, 364) and the box vector (368).
	[StructLayout( LayoutKind.Sequential, Size = 392 )]
	internal struct CrashTree
	{
		// An int state and, at byte 4, the pointer to the eight children of a split node.
		[StructLayout( LayoutKind.Sequential, Size = 12 )]
		internal struct SparseTreeNode { }

		[StructLayout( LayoutKind.Sequential, Size = 36 )]
		internal struct SparseTreeLevel { }

		[StructLayout( LayoutKind.Sequential, Size = 32 )]
		internal struct DenseTreeRow { }
	}

	[StructLayout( LayoutKind.Sequential, Size = 12 )]
	internal struct XYZ { }

	// Three minima, then three extents.
	[StructLayout( LayoutKind.Sequential, Size = 24 )]
	internal struct Box { }

	[StructLayout( LayoutKind.Sequential, Size = 32 )]
	internal struct SimpleByteStream { }

	internal static unsafe class NativeMethods
	{
		[DllImport( "msvcr100.dll", EntryPoint = "malloc", CallingConvention = CallingConvention.Cdecl )]
		internal static extern void* New( uint size );

		[DllImport( "msvcr100.dll", EntryPoint = "free", CallingConvention = CallingConvention.Cdecl )]
		internal static extern void Delete( void* memory );

		internal static void DestructCrashTree( CrashTree* tree )
		{
			Module1.DestructCrashTree( tree );
		}
	}
}
