// Stand-in for SlimDX, a Direct3D wrapper that no registry serves: only the two types and the
// members that the crash tree reads. It renders nothing.
namespace SlimDX
{
	public struct Vector3
	{
		public float X;
		public float Y;
		public float Z;
	}
}

namespace SlimDX.Direct3D9
{
	public static class CustomVertex
	{
		public struct PositionNormalTextured
		{
			public float X;
			public float Y;
			public float Z;
		}
	}
}
