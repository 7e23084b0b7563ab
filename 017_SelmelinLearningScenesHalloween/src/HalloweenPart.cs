namespace Selmelin.Learning.Scenes.Halloween;

/// <summary>
/// This enum identifies the individual elements that comprise an instance of the Halloween landscape.
/// </summary>
public enum HalloweenPart
{
    /// <summary>
    /// Values are explicit and start at zero, so reordering changes stored numbers.
    /// </summary>
    Sky = 0,
    Sea = 1,
    Front = 2,
    Boat = 3,
    Pier = 4,
}
