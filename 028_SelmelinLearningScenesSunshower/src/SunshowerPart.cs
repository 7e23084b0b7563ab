/*
 * Names the sunshower layers. Draw paints only Sky, Sea and Front, and DrawBoat and DrawPier cover
 * the boat and the pier.
 */
namespace Selmelin.Learning.Scenes.Sunshower;

public enum SunshowerPart
{
    Sky,
    Sea,
    Front,
    Boat,
    Pier,
}
