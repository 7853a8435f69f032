// Stand-in for NinjaTrader 8's NinjaTrader.NinjaScript types that the indicator uses.
using System;
using System.Collections.Generic;

namespace NinjaTrader.NinjaScript
{
    public enum State
    {
        SetDefaults,
        Configure,
        DataLoaded,
        Historical,
        Realtime,
        Terminated
    }

    public enum Calculate
    {
        OnEachTick
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class NinjaScriptPropertyAttribute : Attribute
    {
    }

    /// <summary>
    /// One value per bar; the indexer counts bars back from the current one, so [0] is the current
    /// bar.
    /// </summary>
    public class Series<T>
    {
        private readonly List<T> values = new List<T>();

        public T this[int barsAgo]
        {
            get { return values[values.Count - 1 - barsAgo]; }
            set { values[values.Count - 1 - barsAgo] = value; }
        }

        internal void AddBar()
        {
            values.Add(default(T));
        }
    }
}
