// Stand-in for NinjaTrader 8's NinjaTrader.Gui types and its indicator base class, with the public
// calls through which the platform drives an indicator (SetState and Tick).
using System;
using System.Windows.Media;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.Gui
{
    public enum PlotStyle
    {
        Line,
        Dot
    }

    public class Stroke
    {
        public Stroke(Brush brush, float width)
        {
        }
    }
}

namespace NinjaTrader.Gui.Chart
{
    public enum ScaleJustification
    {
        Right
    }
}

namespace NinjaTrader.Gui.NinjaScript
{
    public abstract class IndicatorRenderBase
    {
        public State State { get; private set; }
        public string Description { get; set; }
        public string Name { get; set; }
        public Calculate Calculate { get; set; }
        public bool IsOverlay { get; set; }
        public bool DisplayInDataBox { get; set; }
        public bool DrawOnPricePanel { get; set; }
        public bool DrawHorizontalGridLines { get; set; }
        public bool DrawVerticalGridLines { get; set; }
        public bool PaintPriceMarkers { get; set; }
        public ScaleJustification ScaleJustification { get; set; }
        public bool IsSuspendedWhileInactive { get; set; }
        public Series<double>[] Values { get; private set; } = new Series<double>[0];
        public int CurrentBar { get; private set; } = -1;

        protected void AddPlot(Stroke stroke, PlotStyle plotStyle, string name)
        {
            Series<double>[] values = Values;
            Array.Resize(ref values, values.Length + 1);
            values[values.Length - 1] = new Series<double>();
            Values = values;
        }

        /// <summary>
        /// Writes to the platform's Output window, here standard output.
        /// </summary>
        public void Print(string message)
        {
            Console.WriteLine(message);
        }

        protected virtual void OnStateChange()
        {
        }

        protected virtual void OnBarUpdate()
        {
        }

        public void SetState(State state)
        {
            State = state;
            OnStateChange();
        }

        /// <summary>
        /// Delivers one tick; a new bar first advances CurrentBar and gives every plot a slot for it.
        /// </summary>
        public void Tick(bool newBar)
        {
            if (newBar)
            {
                CurrentBar++;
                foreach (Series<double> series in Values)
                    series.AddBar();
            }
            OnBarUpdate();
        }
    }
}
