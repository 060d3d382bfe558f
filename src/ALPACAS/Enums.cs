/*
 * Numeric codes shared with the server: position type and shape are read as single bytes, and the
 * chat target is sent as a byte.
 */
namespace GURU.Core.ALPACAS
{
	public enum ALPACASPositionType
	{
		Cell1D = 1,
		Spot2D = 2,
		Meso3D = 3,
	}

	public enum ALPACASShapeType
	{
		Circle = 0,
		Triangle = 1,
		RhombusV = 2,
		RhombusH = 3,
		Square = 4,
		Pentagon = 5,
		Hexagon = 6,
		Star = 7,
	}

	public enum ChatTarget
	{
		User = 0x00,
		Group = 0x01,
	}

	public enum ContentType
	{
		Message = 0x00,
		Deployment = 0x01,
	}
}
