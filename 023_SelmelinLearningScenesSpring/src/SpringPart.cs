/*
 * Names the three layers that SpringWeather.Draw paints one at a time: sky, sea and front.
 */
namespace Selmelin.Learning.Scenes.Spring;

public enum SpringPart
{
    Sky,
    Sea,
    Front,
}
