/*
 * Builds a crash tree bounded to 0..100 on each axis, adds two triangles, then removes the first
 * by passing the same three vertices. It shows that a triangle reaching outside the box raises
 * InvalidOperationException. It also makes an unbounded tree and disposes both trees before exit.
 */
using System;
using Microsoft.FlightSimulator.ManagedCrashTreeLib;
using SlimDX;
using SlimDX.Direct3D9;

static class Program
{
	static CustomVertex.PositionNormalTextured V( float x, float y, float z )
	{
		return new CustomVertex.PositionNormalTextured { X = x, Y = y, Z = z };
	}

	static void Main()
	{
		var min = new Vector3 { X = 0, Y = 0, Z = 0 };
		var max = new Vector3 { X = 100, Y = 100, Z = 100 };
		var tree = new ManagedCrashTree( ref min, ref max );

		var a = V( 10, 10, 10 ); var b = V( 20, 10, 10 ); var c = V( 10, 20, 10 );
		var d = V( 50, 50, 50 ); var e = V( 60, 50, 50 ); var f = V( 50, 60, 55 );
		tree.AddTriangle( ref a, ref b, ref c );
		tree.AddTriangle( ref d, ref e, ref f );
		tree.RemoveTriangle( ref a, ref b, ref c );
		Console.WriteLine( "Added two triangles and removed one." );

		// Vertex h has x = 120, beyond the bound of 100, so AddTriangle throws instead of adding.
		var g = V( 90, 90, 90 ); var h = V( 120, 90, 90 ); var i = V( 90, 95, 90 );
		try
		{
			tree.AddTriangle( ref g, ref h, ref i );
		}
		catch( InvalidOperationException ex )
		{
			Console.WriteLine( "Triangle outside the bounds: " + ex.Message );
		}

		var empty = new ManagedCrashTree();
		Console.WriteLine( "Made an empty tree." );

		tree.Dispose();
		empty.Dispose();
		Console.WriteLine( "Disposed both trees." );
	}
}
