/*
 * Checks ManagedCrashTree by reading its native tree directly: m_pTree through reflection, the
 * root node pointer at byte 64, each node's state through Module1, and a node's eight children
 * through the pointer at byte 4. Leaf descends one coordinate bit per level in a 0..256 tree, so
 * tests can inspect single 1-wide cells after adding or removing a triangle.
 */
using System;
using System.Reflection;
using Microsoft.FlightSimulator.CrashTreeLib;
using Microsoft.FlightSimulator.ManagedCrashTreeLib;
using SlimDX;
using SlimDX.Direct3D9;
using Xunit;

public unsafe class ManagedCrashTreeTests
{
	class ReleasingTree : ManagedCrashTree
	{
		public ReleasingTree() : base() { }
		public void CallRelease() { Release(); }
	}

	// A tree over 0..256 on each axis, so that its leaf cells are 1 wide.
	static ManagedCrashTree BoundedTree()
	{
		var min = new Vector3 { X = 0, Y = 0, Z = 0 };
		var max = new Vector3 { X = 256, Y = 256, Z = 256 };
		return new ManagedCrashTree( ref min, ref max );
	}

	static CustomVertex.PositionNormalTextured V( float x, float y, float z )
	{
		return new CustomVertex.PositionNormalTextured { X = x, Y = y, Z = z };
	}

	static CrashTree* TreeOf( ManagedCrashTree tree )
	{
		var field = typeof( ManagedCrashTree ).GetField( "m_pTree", BindingFlags.NonPublic | BindingFlags.Instance );
		return (CrashTree*)Pointer.Unbox( field.GetValue( tree ) );
	}

	static CrashTree.SparseTreeNode* Root( CrashTree* tree )
	{
		return *(CrashTree.SparseTreeNode**)( (byte*)tree + 64 );
	}

	static CrashTree.SparseTreeNode* Child( CrashTree.SparseTreeNode* node, int idx )
	{
		// The children of a split node sit side by side behind the pointer at byte 4, so idx 0..7
		// is plain pointer arithmetic.
		return *(CrashTree.SparseTreeNode**)( (byte*)node + 4 ) + idx;
	}

	// The leaf cell of a 0..256 tree that holds the integer corner (x, y, z), eight levels down.
	static CrashTree.SparseTreeNode* Leaf( CrashTree* tree, int x, int y, int z )
	{
		CrashTree.SparseTreeNode* node = Root( tree );
		for( int bit = 7; bit >= 0; bit-- )
		{
			Assert.Equal( 2, Module1.GetSparseTreeNodeState( node ) );
			// Each level takes the next bit down of x, y and z as the index x*4 + y*2 + z; for
			// corner (3, 0, 0) the first six levels pick child 0 and the last two pick child 4.
			node = Child( node, ( ( x >> bit ) & 1 ) * 4 + ( ( y >> bit ) & 1 ) * 2 + ( ( z >> bit ) & 1 ) );
		}
		return node;
	}

	[Fact]
	public void BoundedTreeIsInitializedWithItsBox()
	{
		var min = new Vector3 { X = -1, Y = 2, Z = 3 };
		var max = new Vector3 { X = 7, Y = 4, Z = 11 };
		using( var tree = new ManagedCrashTree( ref min, ref max ) )
		{
			float* box = (float*)TreeOf( tree );
			// Minima are stored first, then extents: max (7, 4, 11) less min (-1, 2, 3) gives 8,
			// 2, 8.
			Assert.Equal( new float[] { -1, 2, 3, 8, 2, 8 }, new[] { box[0], box[1], box[2], box[3], box[4], box[5] } );
			Assert.Equal( 0, *(int*)( (byte*)box + 24 ) );
			Assert.Equal( 1, ( (byte*)box )[28] );
			Assert.Equal( 9, *(int*)( (byte*)box + 32 ) );
			Assert.Equal( 3, Module1.GetSparseTreeNodeState( Root( TreeOf( tree ) ) ) );
		}
	}

	// The triangle is larger than a leaf cell, so it is split at its midpoints down to corners
	// along its edge in cells x = 0 to 3.
	[Fact]
	public void AddAndRemoveTriangleSetTheStateOfItsCells()
	{
		using( var tree = BoundedTree() )
		{
			var a = V( 0.5f, 0.5f, 0.5f );
			var b = V( 3.5f, 0.5f, 0.5f );
			var c = V( 0.5f, 0.5f, 3.5f );
			tree.AddTriangle( ref a, ref b, ref c );
			CrashTree* p = TreeOf( tree );
			for( int x = 0; x < 4; x++ )
				Assert.Equal( 1, Module1.GetSparseTreeNodeState( Leaf( p, x, 0, 0 ) ) );
			// Child 7 covers coordinates 128 and up, far from the triangle, so it keeps state 3
			// and has no children allocated.
			Assert.Equal( 3, Module1.GetSparseTreeNodeState( Child( Root( p ), 7 ) ) );
			Assert.True( *(void**)( (byte*)Child( Root( p ), 7 ) + 4 ) == null );

			tree.RemoveTriangle( ref a, ref b, ref c );
			for( int x = 0; x < 4; x++ )
				Assert.Equal( 0, Module1.GetSparseTreeNodeState( Leaf( p, x, 0, 0 ) ) );
		}
	}

	[Fact]
	public void AddingToAnEmptyTreeThrowsCode2()
	{
		using( var tree = new ManagedCrashTree() )
		{
			var a = V( 0, 0, 0 );
			var b = V( 1, 0, 0 );
			var c = V( 0, 1, 0 );
			var e = Assert.Throws<InvalidOperationException>( () => tree.AddTriangle( ref a, ref b, ref c ) );
			Assert.Contains( "2", e.Message );
		}
	}

	[Fact]
	public void TriangleOutsideTheBoundsThrowsCode7AndChangesNothing()
	{
		using( var tree = BoundedTree() )
		{
			var a = V( 10, 10, 10 );
			var b = V( 257, 10, 10 );
			var c = V( 10, 11, 10 );
			var e = Assert.Throws<InvalidOperationException>( () => tree.AddTriangle( ref a, ref b, ref c ) );
			Assert.Contains( "7", e.Message );
			CrashTree.SparseTreeNode* root = Root( TreeOf( tree ) );
			// The failed add leaves the root untouched, with state 3 and a null child pointer.
			Assert.Equal( 3, Module1.GetSparseTreeNodeState( root ) );
			Assert.True( *(void**)( (byte*)root + 4 ) == null );
		}
	}

	[Fact]
	public void DisposeFreesOnceAndReleaseKeepsTheTree()
	{
		var tree = BoundedTree();
		var a = V( 0.5f, 0.5f, 0.5f );
		var b = V( 3.5f, 0.5f, 0.5f );
		var c = V( 0.5f, 3.5f, 0.5f );
		tree.AddTriangle( ref a, ref b, ref c );
		tree.Dispose();
		// Dispose nulls m_pTree, and the second Dispose below must then return without error.
		Assert.True( TreeOf( tree ) == null );
		tree.Dispose();

		var released = new ReleasingTree();
		released.CallRelease();
		// Unlike Dispose, Release leaves the pointer set, so the later Dispose still has a tree to
		// free.
		Assert.True( TreeOf( released ) != null );
		released.Dispose();
	}
}
