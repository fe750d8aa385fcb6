// Plain stand-in of the ATAS host (the ATAS.Indicators API), which cannot be had here. It keeps
// the candles, runs the indicator's calculation and render calls as the platform does, and holds
// only the members that SollaRex and the example host call.
using System;
using System.Collections.Generic;
using System.Drawing;
using ATAS.Indicators.Drawing;
using OFT.Rendering.Context;

namespace ATAS.Indicators
{
    public abstract class Indicator
    {
        private readonly List<IndicatorCandle> candles = new();
        private DrawingLayouts drawingLayouts;

        protected Indicator(bool useCandles)
        {
        }

        public List<ValueDataSeries> DataSeries { get; } = new();

        public string Panel { get; set; } = IndicatorDataProvider.CandlesPanel;

        public bool DenyToChangePanel { get; set; }

        public bool EnableCustomDrawing { get; set; }

        /// <summary>
        /// The index of the last, still forming, bar; -1 while there are no bars.
        /// </summary>
        public int CurrentBar => candles.Count - 1;

        public IChart? ChartInfo { get; set; }

        public IChartContainer? Container => ChartInfo?.PriceChartContainer;

        public InstrumentInfo? InstrumentInfo { get; set; }

        protected IndicatorCandle GetCandle(int bar) => candles[bar];

        protected void SubscribeToDrawingEvents(DrawingLayouts layouts) => drawingLayouts |= layouts;

        protected virtual void OnInitialize()
        {
        }

        protected virtual void OnRecalculate()
        {
        }

        protected abstract void OnCalculate(int bar, decimal value);

        protected virtual void OnRender(RenderContext context, DrawingLayouts layout)
        {
        }

        /// <summary>
        /// There is no chart window to repaint here: the host draws when it calls Render.
        /// </summary>
        public void RedrawChart()
        {
        }

        /// <summary>
        /// Runs OnRecalculate, then OnCalculate for every bar in order. With no candles it does
        /// nothing.
        /// </summary>
        public void RecalculateValues()
        {
            if (candles.Count == 0)
                return;

            OnRecalculate();
            for (var bar = 0; bar < candles.Count; bar++)
                OnCalculate(bar, candles[bar].Close);
        }

        // ── Host side: what the platform does with an indicator placed on a chart ──

        /// <summary>
        /// Hands the chart's candles to the indicator, initialises it once and calculates every bar.
        /// </summary>
        public void Load(IEnumerable<IndicatorCandle> bars)
        {
            candles.AddRange(bars);
            OnInitialize();
            RecalculateValues();
        }

        /// <summary>
        /// Renders each layout the indicator subscribed to, when it draws on its own.
        /// </summary>
        public void Render(RenderContext context)
        {
            if (!EnableCustomDrawing)
                return;

            foreach (var layout in new[] { DrawingLayouts.LatestBar, DrawingLayouts.Final })
            {
                if (drawingLayouts.HasFlag(layout))
                    OnRender(context, layout);
            }
        }
    }

    public class ValueDataSeries
    {
        private readonly Dictionary<int, decimal> values = new();

        public ValueDataSeries(string name)
        {
        }

        public VisualMode VisualType { get; set; }

        public bool ShowZeroValue { get; set; }

        public bool IsHidden { get; set; }

        public System.Windows.Media.Color Color { get; set; }

        public Color RenderColor { get; set; }

        public int Width { get; set; }

        public bool DrawAbovePrice { get; set; }

        public LineDashStyle LineDashStyle { get; set; }

        /// <summary>
        /// A bar that was never set reads 0.
        /// </summary>
        public decimal this[int bar]
        {
            get => values.TryGetValue(bar, out var value) ? value : 0m;
            set => values[bar] = value;
        }
    }

    public class IndicatorCandle
    {
        public decimal Open { get; set; }

        public decimal High { get; set; }

        public decimal Low { get; set; }

        public decimal Close { get; set; }

        public decimal Volume { get; set; }

        public decimal Delta { get; set; }

        public DateTime Time { get; set; }

        public List<PriceLevel> Levels { get; } = new();

        public IEnumerable<PriceLevel> GetAllPriceLevels() => Levels;
    }

    /// <summary>
    /// One footprint level of a candle: the volume traded at the bid and at the ask at one price.
    /// </summary>
    public class PriceLevel
    {
        public decimal Price { get; set; }

        public decimal Bid { get; set; }

        public decimal Ask { get; set; }
    }

    public class InstrumentInfo
    {
        public string Instrument { get; set; } = "";
    }

    public interface IChart
    {
        string TimeFrame { get; }

        IChartContainer PriceChartContainer { get; }
    }

    public interface IChartContainer
    {
        Rectangle Region { get; }

        decimal Step { get; }

        int GetXByBar(int bar, bool isAbsolute = true);

        int GetYByPrice(decimal price, bool isAbsolute);
    }

    public static class IndicatorDataProvider
    {
        public const string CandlesPanel = "Chart";

        public const string NewPanel = "NewPanel";
    }

    [Flags]
    public enum DrawingLayouts
    {
        LatestBar = 1,
        Final = 2
    }
}

namespace ATAS.Indicators.Drawing
{
    public enum VisualMode
    {
        Line,
        UpArrow,
        DownArrow
    }

    public enum LineDashStyle
    {
        Solid,
        Dash
    }
}
