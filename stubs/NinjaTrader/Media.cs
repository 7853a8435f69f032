// Stand-in for WPF's System.Windows.Media brushes, which Mono does not have: only the two colours
// the indicator hands to its plots.
namespace System.Windows.Media
{
    public class Brush
    {
    }

    public static class Brushes
    {
        public static readonly Brush Magenta = new Brush();
        public static readonly Brush Transparent = new Brush();
    }
}
