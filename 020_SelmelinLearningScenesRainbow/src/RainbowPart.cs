/*
 * Defines five named parts as an enum, valued zero through four.
 */
namespace Selmelin.Learning.Scenes.Rainbow
{
    public enum RainbowPart
    {
        Sky,
        Sea,
        Front,
        Boat,
        Pier
    }
}
