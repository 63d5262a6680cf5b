using System.Windows.Media;

namespace Garleria.WPF.Util
{
    /// <summary>
    /// A brush kept together with the value it was built for.
    /// </summary>
    public struct CachedBrush
    {
        public RadialGradientBrush Brush;
        public double KeyVal;
    }
}
