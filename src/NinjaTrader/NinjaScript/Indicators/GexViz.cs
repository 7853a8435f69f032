/*
 * Declares a per-bar call, put and zero data point, an empty Indicator class over
 * IndicatorRenderBase, and two TypeConverters. The converters give property grids drop-down lists
 * of suggested string values.
 */
#region Using declarations
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using Newtonsoft.Json.Linq;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.NinjaScript;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    /// <summary>
    /// Nullable values let a bar leave call, put or zero unset; IsLive flags a live bar.
    /// </summary>
    public class HistBarPointNT
    {
        public DateTime BarTime { get; set; }
        public double? Call { get; set; }
        public double? Put { get; set; }
        public double? Zero { get; set; }
        public bool IsLive { get; set; }
    }

    /// <summary>
    /// calvoriaOrderflow derives from this class, which adds nothing to IndicatorRenderBase.
    /// </summary>
    public class Indicator : IndicatorRenderBase
    {
    }

    // ------------------------------------------------------------
    // Type converter used to show dropdown of option Greek types
    // ------------------------------------------------------------
    internal class GreekType : TypeConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            // Returning false makes the list a suggestion, so users may also type a value that is
            // not listed.
            return false;
        }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            return new StandardValuesCollection(new[]
            {
                "gex",
                "delta 0dte",
                "gamma 0dte",
                "charm 0dte",
                "vanna 0dte",
                "delta 1dte",
                "gamma 1dte",
                "charm 1dte",
                "vanna 1dte"
            });
        }
    }

    /// <summary>
    /// Offers "zero", "full" and "one" as suggestions; like GreekType, it also accepts typed values
    /// not in the list.
    /// </summary>
    internal class ZeroFullType : TypeConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            return false;
        }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            return new StandardValuesCollection(new[]
            {
                "zero",
                "full",
                "one"
            });
        }
    }
}
