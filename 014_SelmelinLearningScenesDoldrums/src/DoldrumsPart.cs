/*
 * Declares six enum values, implicitly numbered zero through five in order.
 */
namespace Selmelin.Learning.Scenes.Doldrums
{
    /// <summary>
    /// Inserting or reordering members shifts every following member's number.
    /// </summary>
    public enum DoldrumsPart
    {
        Under,
        Sky,
        Mirror,
        Sea,
        BoatMirror,
        BoatDrip
    }
}
