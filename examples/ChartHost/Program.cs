// Does the host's part, as the ATAS platform does when SollaRex is placed on a chart: creates the
// indicator with the licence key from the first argument, hands it candles with footprint levels,
// calculates every bar and renders once. The render context prints every string drawn.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ATAS.Indicators;
using OFT.Rendering.Context;

var candles = MakeCandles(60);
var indicator = new SollaRex
{
    LicenseKey = args.Length > 0 ? args[0] : "",
    ChartInfo = new Chart(candles),
    InstrumentInfo = new InstrumentInfo { Instrument = "MESZ6" }
};
indicator.Load(candles);
indicator.Render(new RenderContext(new Rectangle(0, 0, 1200, 800)));

// One-minute candles from 14:00 UTC (22:00 GMT+8, inside the default session): three falling
// candles, then three rising ones, over and over. Each level of a candle gets bid and ask volume,
// more at the ask on a rising candle.
static List<IndicatorCandle> MakeCandles(int count)
{
    var candles = new List<IndicatorCandle>();
    var price = 6000m;
    var start = new DateTime(2026, 12, 11, 14, 0, 0, DateTimeKind.Utc);
    for (var i = 0; i < count; i++)
    {
        var rising = i % 6 >= 3;
        var close = price + (rising ? 3.5m : -2m);
        var candle = new IndicatorCandle
        {
            Open = price,
            Close = close,
            High = Math.Max(price, close) + 0.5m,
            Low = Math.Min(price, close) - 0.5m,
            Time = start.AddMinutes(i)
        };
        for (var level = candle.Low; level <= candle.High; level += 0.25m)
        {
            var heavy = 40 + (int)(level * 4 % 7) * 10;
            candle.Levels.Add(new PriceLevel { Price = level, Bid = rising ? 20 : heavy, Ask = rising ? heavy : 20 });
        }
        candle.Volume = candle.Levels.Sum(l => l.Bid + l.Ask);
        candle.Delta = candle.Levels.Sum(l => l.Ask - l.Bid);
        candles.Add(candle);
        price = close;
    }
    return candles;
}

// The chart the indicator sits on: 12 px a bar, its price range over the region's height.
sealed class Chart(List<IndicatorCandle> candles) : IChart, IChartContainer
{
    private readonly decimal low = candles.Min(c => c.Low);
    private readonly decimal high = candles.Max(c => c.High);

    public string TimeFrame => "M1";

    public IChartContainer PriceChartContainer => this;

    public Rectangle Region { get; } = new(0, 0, 1200, 800);

    public decimal Step => 0.25m;

    public int GetXByBar(int bar, bool isAbsolute = true) => Region.Left + 20 + bar * 12;

    public int GetYByPrice(decimal price, bool isAbsolute) =>
        Region.Bottom - (int)((price - low) / (high - low) * Region.Height);
}
