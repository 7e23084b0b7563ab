namespace Selmelin.Learning.Scenes.Ogygia;

public sealed partial class OgygiaWeather
{
    private sealed partial class ShoreScope
    {
        /// <summary>One shore ridge: base height b and amplitude a as fractions of H, fr cycles across W, phase p.</summary>
        internal struct Ridge
        {
            public double a, b, fr, p;
        }
    }
}
