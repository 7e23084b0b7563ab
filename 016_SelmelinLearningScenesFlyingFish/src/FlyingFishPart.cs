/*
 * Names the three layers FlyingFishWeather.Draw paints: sky, sea, front.
 */
namespace Selmelin.Learning.Scenes.FlyingFish;

public enum FlyingFishPart
{
    Sky,
    Sea,
    Front,
}
