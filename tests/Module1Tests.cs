/*
 * Pins exact results of Module1's helpers: coordinate snapping, octant index packing, triangle
 * bounds, integer powers, tolerant comparison, and float parsing from XML that does not depend on
 * culture.
 */
using System.Globalization;
using System.IO;
using System.Xml;
using Microsoft.FlightSimulator.CrashTreeLib;
using Xunit;

public unsafe class Module1Tests
{
	[Fact]
	public void UndriftedCoordinateSnapsAtTheBoundaryAndClamps()
	{
		// A value just under an integer snaps up to it, a value just over 1 gives 0, and negatives
		// clamp to 0.
		Assert.Equal( 0, Module1.GetUndriftedSpatialCoordinate( 0.5f ) );
		Assert.Equal( 1, Module1.GetUndriftedSpatialCoordinate( 0.99995f ) );
		Assert.Equal( 0, Module1.GetUndriftedSpatialCoordinate( 1.00005f ) );
		Assert.Equal( 1, Module1.GetUndriftedSpatialCoordinate( 1.5f ) );
		Assert.Equal( 0, Module1.GetUndriftedSpatialCoordinate( -1.5f ) );
		Assert.Equal( 1, Module1.GetUndriftedSpatialCoordinate( 2.5f ) );
		Assert.Equal( 3, Module1.GetUndriftedSpatialCoordinate( 3.5f ) );
	}

	[Fact]
	public void FlattenAndUnflattenCellIndex()
	{
		int idx = -1, x, y, z;
		Assert.Equal( 0, Module1.FlattenCellIndex( 1, 0, 1, &idx ) );
		Assert.Equal( 5, idx );
		Assert.Equal( 0, Module1.UnflattenCellIndex( 6, &x, &y, &z ) );
		Assert.Equal( ( 1, 1, 0 ), ( x, y, z ) );
		// x = 2 lies outside 0..1, so the call returns 7 and leaves idx at its earlier value of 5.
		Assert.Equal( 7, Module1.FlattenCellIndex( 2, 0, 0, &idx ) );
		Assert.Equal( 5, idx );
	}

	[Fact]
	public void TriangleBoundsHoldMinimumAndExtent()
	{
		float* p = stackalloc float[] { 1, 5, -2, 4, 3, 0, 2, 4, 1 };
		float* box = stackalloc float[6];
		Module1.ComputeTriangleBounds( (XYZ*)p, (XYZ*)( p + 3 ), (XYZ*)( p + 6 ), (Box*)box );
		// Minima are (1, 3, -2); extents are 4-1, 5-3 and 1-(-2), giving 3, 2, 3.
		Assert.Equal( new float[] { 1, 3, -2, 3, 2, 3 }, new[] { box[0], box[1], box[2], box[3], box[4], box[5] } );
	}

	[Fact]
	public void PowerOfIntWithNegativeExponentIsTheReciprocal()
	{
		Assert.Equal( 8f, Module1.PowerOfInt( 2f, 3 ) );
		Assert.Equal( 1f / 256f, Module1.PowerOfInt( 2f, -8 ) );
		Assert.Equal( 1f, Module1.PowerOfInt( 5f, 0 ) );
	}

	[Fact]
	public void FuzzyLTEAllowsADifferenceBelowTheTolerance()
	{
		Assert.True( Module1.FuzzyLTE( 1f, 2f ) );
		Assert.True( Module1.FuzzyLTE( 1.00005f, 1f ) );
		// 1.00005 passes as within tolerance of 1 while 1.001 fails, so the tolerance lies between
		// those two differences.
		Assert.False( Module1.FuzzyLTE( 1.001f, 1f ) );
	}

	[Fact]
	public void FloatAttributeReadsADecimalPointWhateverTheCulture()
	{
		var culture = CultureInfo.CurrentCulture;
		// The German culture uses a comma as its decimal separator, so a parse that follows the
		// culture would misread "1.5"; the finally block restores the culture for later tests.
		CultureInfo.CurrentCulture = new CultureInfo( "de-DE" );
		try
		{
			var xmlRead = new XmlTextReader( new StringReader( "<b x=\"1.5\"/>" ) );
			xmlRead.Read();
			float value;
			Assert.True( Module1.ReadFloatAttribute( xmlRead, "x", &value ) );
			Assert.Equal( 1.5f, value );
		}
		finally
		{
			CultureInfo.CurrentCulture = culture;
		}
	}
}
