/*
 * Adds a Z array and slot counts, with valid slots counted apart from the total.
 */
namespace Agilent.SA.GPSA
{
	public interface IZData
	{
		double[] Z { get; set; }
		int NumSlots { get; set; }
		int NumValidSlots { get; set; }
	}
}
