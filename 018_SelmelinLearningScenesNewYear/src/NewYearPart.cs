/*
 * Lists seven scene parts, Sky through Game, as enum values.
 */
namespace Selmelin.Learning.Scenes.NewYear;

public enum NewYearPart
{
    Sky,
    Sea,
    Front,
    Boat,
    Pier,
    Gull,
    Game,
}
