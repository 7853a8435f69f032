// Stand-in for NinjaTrader 8's NinjaTrader.Core.Globals: only its assembly's version is read.
namespace NinjaTrader.Core
{
    public static class Globals
    {
    }
}
