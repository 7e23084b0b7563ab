/*
 * Names the StarryWeather layers; Lamp is drawn in its own box and on its own clock.
 */
namespace Selmelin.Learning.Scenes.Starry;

public enum StarryPart
{
    Sky,
    Sea,
    Lamp,
}
