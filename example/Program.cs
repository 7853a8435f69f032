// Does the platform's part for one calvoriaOrderflow: defaults, properties, Configure, DataLoaded,
// Historical (no bars), Realtime, a tick every 250 ms over a few bars, then Terminated.
// Usage: Example API_KEY SYMBOL [Dex|Gex|Convexity] [DTE_0|DTE_1]
using System;
using System.Threading;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;

internal static class Program
{
    private const int Bars = 6;
    private const int TicksPerBar = 4;

    private static void Main(string[] args)
    {
        calvoriaOrderflow indicator = new calvoriaOrderflow();
        indicator.SetState(State.SetDefaults);
        indicator.APIKey = args.Length > 0 ? args[0] : indicator.APIKey;
        indicator.ticker = args.Length > 1 ? args[1] : indicator.ticker;
        if (args.Length > 2)
            indicator.ValueType = (CalvoriaValueOrderFlow)Enum.Parse(typeof(CalvoriaValueOrderFlow), args[2], true);
        if (args.Length > 3)
            indicator.Dte = (CalvoriaDteType)Enum.Parse(typeof(CalvoriaDteType), args[3], true);
        indicator.SetState(State.Configure);
        indicator.SetState(State.DataLoaded);
        indicator.SetState(State.Historical);
        indicator.SetState(State.Realtime);

        for (int bar = 0; bar < Bars; bar++)
        {
            for (int tick = 0; tick < TicksPerBar; tick++)
            {
                indicator.Tick(tick == 0);
                Thread.Sleep(250);
            }
            Console.WriteLine("bar {0}: Impulsions {1} UpperBound {2} LowerBound {3}",
                bar, indicator.Impulsions[0], indicator.Values[1][0], indicator.Values[2][0]);
        }
        indicator.SetState(State.Terminated);
    }
}
