/*
 * Wraps a natively allocated crash tree so managed code can fill it with triangles. Both
 * constructors allocate and construct the native tree, and the bounded one also passes its min and
 * max corners to the native side. AddTriangle and RemoveTriangle convert three vertices to native
 * points and hand them to a native insert call. Any nonzero result code becomes an exception.
 * Dispose destructs and frees the tree, then clears the pointer.
 */
using System;
using SlimDX;
using SlimDX.Direct3D9;
using Microsoft.FlightSimulator.CrashTreeLib;

namespace Microsoft.FlightSimulator.ManagedCrashTreeLib
{
	public unsafe partial class ManagedCrashTree : IDisposable
	{
		void Dispose( bool Disposing )
		{
			if( Disposing )
			{
				if( m_pTree != null )
				{
					// The pointer is cleared only after the native destructor runs and the memory
					// is freed, so a second dispose finds null and does nothing.
					NativeMethods.DestructCrashTree( m_pTree );
					NativeMethods.Delete( m_pTree );
					m_pTree = null;
				}
			}
		}

		/// <summary>
		/// Owns the native tree memory; null before Init and after Dispose.
		/// </summary>
		CrashTree* m_pTree;

		public ManagedCrashTree( ref Vector3 min, ref Vector3 max )
		{
			Init( ref min, ref max, 0 );
		}

		public ManagedCrashTree()
		{
			Init();
		}

		public void AddTriangle( ref CustomVertex.PositionNormalTextured pt1, ref CustomVertex.PositionNormalTextured pt2, ref CustomVertex.PositionNormalTextured pt3 )
		{
			TriangleHelper( false, ref pt1, ref pt2, ref pt3 );
		}

		public void RemoveTriangle( ref CustomVertex.PositionNormalTextured pt1, ref CustomVertex.PositionNormalTextured pt2, ref CustomVertex.PositionNormalTextured pt3 )
		{
			TriangleHelper( true, ref pt1, ref pt2, ref pt3 );
		}

		public virtual void Dispose()
		{
			if( m_pTree != null )
			{
				NativeMethods.DestructCrashTree( m_pTree );
				NativeMethods.Delete( m_pTree );
				m_pTree = null;
			}
			GC.SuppressFinalize( this );
		}

		void Init()
		{
			// If allocation returns null, the exception is thrown before the native constructor
			// can run on a null pointer.
			m_pTree = (CrashTree*)NativeMethods.New( (uint)sizeof( CrashTree ) );
			if( m_pTree == null )
				throw new OutOfMemoryException();
			Module1.ConstructCrashTree( m_pTree );
		}

		void Init( ref Vector3 min, ref Vector3 max, int value )
		{
			Init();
			XYZ xyzMin, xyzMax;
			// Each XYZ is filled as three consecutive floats in X, Y, Z order.
			float* pMin = (float*)&xyzMin;
			float* pMax = (float*)&xyzMax;
			pMin[0] = min.X; pMin[1] = min.Y; pMin[2] = min.Z;
			pMax[0] = max.X; pMax[1] = max.Y; pMax[2] = max.Z;
			// A nonzero code throws after allocation has already happened, so the tree stays
			// allocated until Dispose.
			ThrowOnError( Module1.InitCrashTreeBounds( m_pTree, &xyzMin, &xyzMax, value ) );
		}

		void TriangleHelper( bool bRemove, ref CustomVertex.PositionNormalTextured pt1, ref CustomVertex.PositionNormalTextured pt2, ref CustomVertex.PositionNormalTextured pt3 )
		{
			XYZ xyz1, xyz2, xyz3;
			Module1.CopyVertexToXYZ( ref pt1, &xyz1 );
			Module1.CopyVertexToXYZ( ref pt2, &xyz2 );
			Module1.CopyVertexToXYZ( ref pt3, &xyz3 );
			// Removal goes through InsertTriangleWithoutFlag and adding goes through
			// InsertTriangleWithFlag, both with the same three converted points.
			if( bRemove )
				ThrowOnError( Module1.InsertTriangleWithoutFlag( m_pTree, &xyz1, &xyz2, &xyz3 ) );
			else
				ThrowOnError( Module1.InsertTriangleWithFlag( m_pTree, &xyz1, &xyz2, &xyz3 ) );
		}

		static void ThrowOnError( int hr )
		{
			// For example, a code of 5 throws "Crash tree error 5", while zero returns quietly.
			if( hr != 0 )
				throw new InvalidOperationException( "Crash tree error " + hr );
		}

		protected void Release()
		{
			GC.SuppressFinalize( this );
			// Because Disposing is false, the cleanup block is skipped, so this call frees no
			// native memory.
			Dispose( false );
		}
	}
}
