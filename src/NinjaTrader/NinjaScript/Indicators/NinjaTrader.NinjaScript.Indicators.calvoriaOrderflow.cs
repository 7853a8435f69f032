#region Using declarations
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Windows.Media;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
#endregion

// ═══════════════════════════════════════════════════════════════════════════
// Namespace: NinjaTrader.NinjaScript.Indicators
// This is the namespace where ALL Indicators must be defined
// ═══════════════════════════════════════════════════════════════════════════
namespace NinjaTrader.NinjaScript.Indicators
{
    /// <summary>
    /// calvoria real-time order flow
    /// Displays live order flow data from calvoria WebSocket API
    /// Supports all tickers available in calvoria dashboard
    /// </summary>
    [Category("calvoria")]
    public class calvoriaOrderflow : Indicator
    {
        /// <summary>
        /// Guards _pendingHitsSum, which the connection's receive thread adds to and OnBarUpdate
        /// drains; _barHitsSum and _lastBarIndex are changed only from the platform's own
        /// callbacks.
        /// </summary>
        private readonly object _dataLock = new object();
        private double _pendingHitsSum = 0;
        private double _barHitsSum = 0;
        /// <summary>
        /// -1 means no bar seen yet, so the first OnBarUpdate (CurrentBar 0) always starts a fresh
        /// bar total.
        /// </summary>
        private int _lastBarIndex = -1;
        
        /// <summary>
        /// API Key for authentication
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "API Key", GroupName = "General", Order = 1)]
        public string APIKey { get; set; }

        /// <summary>
        /// Ticker symbol to display
        /// Supports all tickers available in calvoria dashboard
        /// e.g., NDX, NQ_NDX, SPX, ES_SPX
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Symbol", GroupName = "General", Order = 2)]
        public string ticker { get; set; }

        /// <summary>
        /// Value type to display
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Value type", GroupName = "General", Order = 3)]
        public CalvoriaValueOrderFlow ValueType { get; set; }

        /// <summary>
        /// Maturity date
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "DTE", GroupName = "General", Order = 4)]
        public CalvoriaDteType Dte { get; set; }

        [Browsable(false)]
        [System.Xml.Serialization.XmlIgnore]
        public Series<double> Impulsions => Values[0];

        /// <summary>
        /// Called when indicator state changes.
        /// </summary>
        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Description = @"calvoria order flow live (DEX - GEX - Convexity)";
                Name = "calvoriaOrderflow";
                // Each tick moves pending values into the current bar, so the plot moves between
                // bar closes.
                Calculate = Calculate.OnEachTick;
                IsOverlay = false;
                DisplayInDataBox = true;
                DrawOnPricePanel = false;
                DrawHorizontalGridLines = true;
                DrawVerticalGridLines = true;
                PaintPriceMarkers = true;
                ScaleJustification = ScaleJustification.Right;
                IsSuspendedWhileInactive = true;

                APIKey = "Insert Key Here";
                ticker = "ES_SPX";
                ValueType = CalvoriaValueOrderFlow.Dex;
                Dte = CalvoriaDteType.DTE_0;

                AddPlot(new Stroke(Brushes.Magenta, 3), PlotStyle.Line, "Impulsions");
                // Plots 1 and 2 are invisible mirrors of the total (+|total| and -|total|), so the
                // autoscaled axis spans the same distance above and below zero.
                AddPlot(new Stroke(Brushes.Transparent, 1), PlotStyle.Dot, "UpperBound");
                AddPlot(new Stroke(Brushes.Transparent, 1), PlotStyle.Dot, "LowerBound");
            }
            else if (State == State.Configure)
            {
                _lastBarIndex = -1;
                _barHitsSum = 0;
                lock (_dataLock) { _pendingHitsSum = 0; }

                // Registering here means values can arrive before bars load; they pile up in the
                // pending sum until DataLoaded clears it.
                SharedConnectionManager.Register(this);
            }
            else if (State == State.DataLoaded || State == State.Realtime)
            {
                // Drops anything received while historical data loaded and its bars were
                // processed, so it is not added to the first live bar.
                lock (_dataLock) { _pendingHitsSum = 0; }
            }
            else if (State == State.Terminated)
            {
                SharedConnectionManager.Unregister(this);
                lock (_dataLock) { _pendingHitsSum = 0; }
            }
        }

        /// <summary>
        /// Runs on the connection's receive thread while SharedConnectionManager holds its lock; it
        /// only adds to the pending sum and never touches plot series.
        /// </summary>
        internal void OnDataReceived(orderflow_proto.Orderflow data)
        {
            if (data == null) return;

            double val = GetOrderflowValue(data);
            lock (_dataLock)
            {
                _pendingHitsSum += val;
            }
        }

        /// <summary>
        /// Only DTE_0 selects same-day fields; any other Dte reads the One* fields, and any
        /// ValueType other than Gex or Dex reads convexity.
        /// </summary>
        private double GetOrderflowValue(orderflow_proto.Orderflow data)
        {
            if (Dte == CalvoriaDteType.DTE_0)
            {
                if (ValueType == CalvoriaValueOrderFlow.Gex) return data.GexOrderflowValue;
                if (ValueType == CalvoriaValueOrderFlow.Dex) return data.DexOrderflowValue;
                return data.ConvexityOrderflowValue;
            }
            else
            {
                if (ValueType == CalvoriaValueOrderFlow.Gex) return data.OneGexOrderflowValue;
                if (ValueType == CalvoriaValueOrderFlow.Dex) return data.OneDexOrderflowValue;
                return data.OneConvexityOrderflowValue;
            }
        }

        internal void UpdateStatus(string status)
        {
            // Only statuses starting with "Error:" are printed; Substring(6) drops exactly that
            // prefix, e.g. "Error: timeout" prints "timeout".
            if (!string.IsNullOrWhiteSpace(status) && status.StartsWith("Error:", StringComparison.OrdinalIgnoreCase))
                Print("[calvoria ERROR] Order-flow " + status.Substring(6).Trim() + " (" + ticker + ")");
        }

        /// <summary>
        /// Called each tick by the platform.
        /// </summary>
        protected override void OnBarUpdate()
        {
            // Live flow is kept out of historical bars.
            if (CurrentBar < 0 || State == State.Historical)
                return;

            // A new bar restarts the running total, so each bar shows only flow drained while it
            // was the current bar.
            if (CurrentBar != _lastBarIndex)
            {
                _lastBarIndex = CurrentBar;
                _barHitsSum = 0;
            }

            double snapshot;
            // Read and reset in one lock so a value added between the two steps is not lost.
            lock (_dataLock)
            {
                snapshot = _pendingHitsSum;
                _pendingHitsSum = 0;
            }

            // E.g. drains of 2.5 and then -1 on the same bar plot 1.5.
            _barHitsSum += snapshot;
            Values[0][0] = _barHitsSum;

            double absVal = Math.Abs(_barHitsSum);
            Values[1][0] = absVal;
            Values[2][0] = -absVal;
        }
    }
}
