/*
 * Names five summer scene parts, valued zero (Under) through four (Pier) by declaration order.
 */
#nullable disable
namespace Selmelin.Learning.Scenes.Summer
{
	public enum SummerPart
	{
		Under,

		Sky,

		Sea,

		Front,

		Pier
	}
}
