/*
 * Defines three enum values that name parts of a sunrise.
 */
namespace Selmelin.Learning.Scenes.Sunrise;

/// <summary>
/// With no explicit values, Sky is 0, Sea 1 and Front 2.
/// </summary>
public enum SunrisePart
{
    Sky,

    Sea,

    Front
}
