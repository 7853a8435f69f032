/*
 * Holds constant version labels and builds a host product token from the version of the assembly
 * that defines NinjaTrader.Core.Globals.
 */
using System;

namespace NinjaTrader.NinjaScript.Indicators
{
    internal static class CalvoRiaHeaders
    {
        public const string Version = "4.11";
        public const string Plugin = "v4.11";

        private static string BuildUserAgent()
        {
            try
            {
                Version v = typeof(NinjaTrader.Core.Globals).Assembly.GetName().Version;
                return v != null ? "NinjaTrader " + v.ToString() : "NinjaTrader";
            }
            catch
            {
                return "NinjaTrader";
            }
        }

        // Product token identifying the host, e.g. "NinjaTrader 8.1.6.4".
        public static readonly string UserAgent = BuildUserAgent();
    }
}
