/*
 * Names three parts of the rainy scene, valued 0 to 2 in declaration order.
 */
namespace Selmelin.Learning.Scenes.Rainy
{
    public enum RainyPart
    {
        Sky,
        Rain,
        Front,
    }
}
