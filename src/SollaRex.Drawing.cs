/*
 * Renders the indicator's chart overlays and holds the small helpers they use. DrawAnnotations
 * filters, orders, stacks and draws trade cards, and gets its label text and colours from
 * ExitKindCode, BuildExitLabel and BuildPnlLabel. DrawEquityCurve scales the equity series into a
 * strip along the bottom of the price pane. Other helpers resolve the tick size and per-tick
 * value, parse colours and session times, map times into the GMT+8 session zone for trading-day
 * keys, classify stop exits, and open or close the floating stats window, whose callbacks feed
 * back into the display mode.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Licensing;
using OFT.Rendering.Context;
using OFT.Rendering.Tools;

namespace ATAS.Indicators;

public partial class SollaRex : Indicator
{
   private void DrawEquityCurve(RenderContext context, System.Drawing.Rectangle? destination, RenderFont font)
   {
      // Nothing is drawn until the chart has a price container, because both the default area and
      // the bar-to-pixel mapping come from it.
      var container = ChartInfo?.PriceChartContainer;
      if (container == null)
      {
            return;
      }

      var area = destination ?? container.Region;

      // The strip is at least 40 px tall and grows with LabelSize: LabelSize 12 gives 48. Its
      // baseline sits 6 px above the bottom of the area.
      var height = Math.Max(40, LabelSize * 4);
      var y = area.Bottom - 6;
      var top = y - height;
      var pen = new RenderPen(equitySeries.RenderColor, 2f);

      // The range comes from every bar up to CurrentBar, not only the visible ones, so the
      // vertical scale stays the same while the chart scrolls.
      var min = decimal.MaxValue;
      var max = decimal.MinValue;
      for (var i = 0; i <= CurrentBar; i++)
      {
            var value = equitySeries[i];
            if (value < min)
            {
               min = value;
            }

            if (value > max)
            {
               max = value;
            }
      }

      // A flat curve would make max - min zero and divide by zero below. Widening the range by 1
      // draws a flat line on the baseline.
      if (max <= min)
      {
            max = min + 1m;
      }

      for (var bar = 1; bar <= CurrentBar; bar++)
      {
            var x1 = container.GetXByBar(bar - 1, true);
            var x2 = container.GetXByBar(bar, true);
            var v1 = equitySeries[bar - 1];
            var v2 = equitySeries[bar];
            // The minimum maps to the baseline y and the maximum maps to top. With min 1000, max
            // 1500, value 1250 and height 48, the point is drawn 24 px above the baseline.
            var yy1 = y - (int)(((v1 - min) / (max - min)) * height);
            var yy2 = y - (int)(((v2 - min) / (max - min)) * height);
            context.DrawLine(pen, x1, yy1, x2, yy2);
      }

      // The caption sits just above the strip's top edge and shows the latest equity with no
      // decimals.
      context.DrawString($@"Equity ${equitySeries[CurrentBar]:F0}", font, equitySeries.RenderColor, area.Left + 6, top - 2);
   }

   private void FillMissingValues(ValueDataSeries equityCurve, ValueDataSeries winRate, ValueDataSeries expectancyR, int startBar, decimal startingEquity, decimal startingWinRate, decimal startingExpectancyR)
   {
      // Fills bars startBar through startBar + lookback - 1, so startBar 100 with lineLength 5
      // fills bars 100 to 104. A lineLength of zero or less still fills the start bar itself.
      var lookback = lineLength <= 0 ? 1 : lineLength;
      var why = startBar + lookback - 1;

      for (var i = startBar; i <= why; i++)
      {
            // Any value that is exactly 0 counts as unset and takes the starting value. Non-zero
            // values are left alone, and each series is checked on its own.
            if (equityCurve[i] == 0m)
            {
               equityCurve[i] = startingEquity;
            }

            if (winRate[i] == 0m)
            {
               winRate[i] = startingWinRate;
            }

            if (expectancyR[i] == 0m)
            {
               expectancyR[i] = startingExpectancyR;
            }
      }
   }

   private decimal GetTickSize()
   {
      // Uses the chart's price step when it is positive. Without a chart, or with a zero or
      // negative step, it falls back to 0.25.
      var step = ChartInfo?.PriceChartContainer?.Step;
      if (step != null && step.GetValueOrDefault() > 0m)
      {
            return step.Value;
      }

      return 0.25m;
   }

   private void ResolveTickValue()
   {
      // With auto-detection off, pricePerTick keeps whatever value it already has.
      if (autoDetectTick == false)
      {
            return;
      }

      try
      {
            var instrument = string.Empty;
            try
            {
               // The symbol is upper-cased and trimmed so the prefix checks below are
               // case-insensitive. If reading it throws, the chart's ToString text is used
               // instead, and an empty string if that fails as well.
               instrument = (InstrumentInfo?.Instrument ?? string.Empty).ToUpperInvariant().Trim();
            }
            catch
            {
               try
               {
                  instrument = (ChartInfo?.ToString() ?? string.Empty).ToUpperInvariant().Trim();
               }
               catch
               {
                  instrument = string.Empty;
               }
            }

            // The first arm whose prefix matches the start of the symbol wins. Any symbol with no
            // matching prefix yields 0.
            var discovered = instrument switch
            {
               var v when v.StartsWith("MES") => 1.25m,
               var v when v.StartsWith("MNQ") => 0.50m,
               var v when v.StartsWith("M2K") => 0.50m,
               var v when v.StartsWith("MYM") => 0.50m,
               var v when v.StartsWith("ES") => 12.50m,
               var v when v.StartsWith("NQ") => 5.00m,
               var v when v.StartsWith("RTY") => 5.00m,
               var v when v.StartsWith("YM") => 5.00m,
               var v when v.StartsWith("CL") => 10.00m,
               var v when v.StartsWith("NG") => 10.00m,
               var v when v.StartsWith("GC") => 10.00m,
               var v when v.StartsWith("SI") => 25.00m,
               var v when v.StartsWith("HG") => 12.50m,
               var v when v.StartsWith("ZB") => 31.25m,
               var v when v.StartsWith("ZN") => 15.625m,
               var v when v.StartsWith("ZF") => 7.8125m,
               var v when v.StartsWith("ZT") => 15.625m,
               var v when v.StartsWith("6E") => 12.50m,
               var v when v.StartsWith("6J") => 6.25m,
               var v when v.StartsWith("6B") => 6.25m,
               var v when v.StartsWith("6A") => 10.00m,
               var v when v.StartsWith("6C") => 10.00m,
               _ => 0m
            };

            // A zero result means no prefix matched, and pricePerTick is left unchanged. Any other
            // exception is also swallowed, with the same effect.
            if (discovered > 0m)
            {
               pricePerTick = discovered;
            }
      }
      catch (Exception)
      {
      }
   }
   private sealed partial class ActiveTrade
   {
      /// <summary>
      /// Direction, entry bar and planned entry price are readonly and can only be set through the
      /// init accessors below, when the object is created. Fill prices stay settable as fills
      /// arrive.
      /// </summary>
      private readonly TradeDirection direction;
      private readonly int entryBar;
      private readonly decimal entryPrice;
      private decimal actualEntryPrice;
      private decimal actualExitPrice;
      private decimal actualEntryAvgPrice;
      private decimal actualExitAvgPrice;
      private int partialFillCount;
      private int addOnCount;
      private int exitBarIndex;
      private decimal maxFavorableMove;
      private readonly decimal initialStopLoss;
      private readonly int lots;
      private bool trailingArmed;
      private decimal trailingStopPrice;
      private bool breakEvenArmed;
      private int trailingBars;
      private int breakEvenBars;
      private bool partialExitDone;
      private bool fillConfirmed;
      private bool slippageRecorded;
      private int stopMoveCount;
      private int targetMoveCount;
      private int lastUpdateBar;

      public TradeDirection Direction { get => direction; init => direction = value; }
      public int EntryBar { get => entryBar; init => entryBar = value; }
      public decimal EntryPrice { get => entryPrice; init => entryPrice = value; }

      public decimal ActualEntryPrice { get => actualEntryPrice; set => actualEntryPrice = value; }

      public decimal ActualExitPrice { get => actualExitPrice; set => actualExitPrice = value; }

      public decimal ActualEntryAvgPrice { get => actualEntryAvgPrice; set => actualEntryAvgPrice = value; }

      public decimal ActualExitAvgPrice { get => actualExitAvgPrice; set => actualExitAvgPrice = value; }
   }

   private static readonly List<BarSignal> emptyLevels = new();
   /// <summary>
   /// The zone is UTC+8 with no daylight saving, the GMT+8 that every session time is entered in.
   /// It is looked up once on first use. The lookup throws if the system has no zone with this id.
   /// </summary>
   private static readonly Lazy<TimeZoneInfo> sessionTimeZone = new(() => TimeZoneInfo.FindSystemTimeZoneById("Singapore Standard Time"));

   private void DrawAnnotations(RenderContext context)
   {
      // Every card position comes from the price container's bar and price mapping, so nothing is
      // drawn without it.
      var container = ChartInfo?.PriceChartContainer;
      if (container == null)
      {
            return;
      }

      var greenCardColor = longSeries.RenderColor;
      var redCardColor = shortSeries.RenderColor;
      var stopColor = longStopSeries.RenderColor;
      var targetColor = longTargetSeries.RenderColor;
      var entryColor = longSetupSeries.RenderColor;
      // The small font stays at least 7 pt even when LabelSize is smaller.
      var bodyFont = new RenderFont("Consolas", LabelSize);
      var smallFont = new RenderFont("Consolas", Math.Max(7, LabelSize - 1));
      var greenText = Color.FromArgb(255, 105, 240, 174);
      var redText = Color.FromArgb(255, 255, 82, 82);
      var pendingText = Color.Yellow;
      var ambiguousText = Color.FromArgb(255, 255, 200, 50);
      var cardBackground = Color.FromArgb(160, 15, 15, 15);
      var paneRegion = container.Region;
      // Cards anchored up to 260 px left of the pane, or 80 px right of it, are still kept, so a
      // card whose entry bar has scrolled off can still reach into view. An empty region turns
      // this cull off.
      var leftLimit = paneRegion.IsEmpty ? int.MinValue : paneRegion.Left - 260;
      var rightLimit = paneRegion.IsEmpty ? int.MaxValue : paneRegion.Right + 80;

      // Live and completed cards are merged, filtered by the visibility flags, culled to the x
      // window, then sorted left to right.
      var orderedVisibleCards = liveCards
            .Concat(completedEvents)
            .Where(IsCardVisible)
            .Select(ann => (Ann: ann, X: container.GetXByBar(ann.EntryBar)))
            .Where(tuple => tuple.X >= leftLimit && tuple.X <= rightLimit)
            .OrderBy(tuple => tuple.X)
            .ToList();

      // A limit of zero or less means no limit. Otherwise only the leftmost maxVisibleTradeCards
      // cards are drawn.
      var visibleCards = maxVisibleTradeCards <= 0
            ? orderedVisibleCards.ToList()
            : orderedVisibleCards.Take(maxVisibleTradeCards).ToList();
      // Once the number of cards reaches compactThreshold and compactWhenCrowded is on, every card
      // drops to Compact, whatever annotationDetailMode is set to.
      var draw = compactWhenCrowded && visibleCards.Count >= compactThreshold
            ? AnnotationDetailMode.Compact
            : annotationDetailMode;

      // Counts the cards already placed in each stacking group so that later cards in the group
      // are pushed further out.
      var yByBar = new Dictionary<string, int>();

      foreach (var (annotation, cardX) in visibleCards)
      {
            var isLong = annotation.Direction == TradeDirection.Long;
            var x = cardX + 10 + CardHorizontalOffset;
            // One text row is LabelSize + 3 px. For LabelSize 10 the rows are 13 px, Compact cards
            // are 3*13+14 = 53 px tall, Full cards are 8*13+18 = 122 px and ResultOnly cards are
            // 22 px.
            var FullRowStride = LabelSize + 3;
            var cardWidth = draw == AnnotationDetailMode.ResultOnly ? 128 : 230;
            var cardHeight = draw switch
            {
               AnnotationDetailMode.ResultOnly => LabelSize + 12,
               AnnotationDetailMode.Compact => FullRowStride * 3 + 14,
               _ => FullRowStride * 8 + 18
            };
            int cardY;
            try
            {
               var bar = GetCandle(annotation.EntryBar);
               // Long cards hang below the entry candle's low and short cards sit above its high,
               // each 4 ticks away. If the candle cannot be read, the stop-loss price is used as
               // the anchor.
               var anchorPrice = isLong
                  ? bar.Low - 4m * GetTickSize()
                  : bar.High + 4m * GetTickSize();
               cardY = container.GetYByPrice(anchorPrice, false);
            }
            catch
            {
               cardY = container.GetYByPrice(annotation.StopLoss, false);
            }

            // Entry bars are grouped in threes per direction, so bars 30, 31 and 32 all share the
            // key "10:Long" and stack rather than overlap.
            var barKey = $"{annotation.EntryBar / 3}:{annotation.Direction}";
            yByBar.TryGetValue(barKey, out var slot);
            yByBar[barKey] = slot + 1;
            // Each earlier card in the group moves this one a further card height plus 4 px away:
            // down for longs and up for shorts.
            var y = isLong
               ? cardY + 8 + slot * (cardHeight + 4)
               : cardY - cardHeight - 8 - slot * (cardHeight + 4);
            if (!paneRegion.IsEmpty)
            {
               // The card is clamped inside the pane with a 4 px margin at top and bottom.
               y = Math.Max(paneRegion.Top + 4, Math.Min(y, paneRegion.Bottom - cardHeight - 4));
            }

            var accent = isLong ? greenCardColor : redCardColor;
            var cardRect = new Rectangle(x - 4, y, cardWidth, cardHeight);
            context.FillRectangle(cardBackground, cardRect);
            context.DrawRectangle(new RenderPen(Color.FromArgb(150, accent), 2f), cardRect);
            // A solid 4 px strip in the direction colour marks the card's left edge.
            context.FillRectangle(Color.FromArgb(190, accent), new Rectangle(x - 4, y, 4, cardHeight));

            // ResultOnly cards draw a single line from BuildExitLabel and skip every other row.
            if (draw == AnnotationDetailMode.ResultOnly)
            {
               var dotInfo = BuildExitLabel(annotation, isLong, greenText, redText, pendingText, ambiguousText);
               context.DrawString(dotInfo.text, bodyFont, dotInfo.color, x + 3, y + 4);
               continue;
            }

            var yy = y + 5;
            // A non-empty CardLabel replaces the default LIVE or MODEL tag.
            var tagBase = !string.IsNullOrEmpty(annotation.CardLabel)
               ? annotation.CardLabel
               : (annotation.Source == AnnotationSource.Live ? "LIVE" : "MODEL");
            var tag = tagBase;
            var runModeTag = annotation.RunModeUsed != default ? $" {annotation.RunModeUsed}" : "";
            // The status text is chosen in this order: cancelled with its reason, then pending,
            // then the exit code once the trade is closed, and otherwise the upper-cased status
            // name.
            var statusText = annotation.Status == AnnotationStatus.Cancelled
               ? $"CANCEL {annotation.CancelReason}"
               : annotation.IsPredictivePending
                  ? "PENDING"
                  : annotation.IsClosed
                     ? ExitKindCode(annotation.ExitType)
                     : annotation.Status.ToString().ToUpperInvariant();
            var ambiguousTag = annotation.IsAmbiguousFill && showAmbiguousMarker ? " AMB" : "";
            var orderTypeTag = string.IsNullOrEmpty(annotation.EntryOrderType) ? "" : $" {annotation.EntryOrderType}";
            context.DrawString($@"{tag}{runModeTag} {(isLong ? "LONG" : "SHORT")} x{annotation.Lots}{orderTypeTag}  {statusText}{ambiguousTag}", bodyFont, accent, x, yy);
            yy += FullRowStride;

            if (draw == AnnotationDetailMode.Full)
            {
               // A pending prediction shows its predicted entry and C4 reference price, plus the
               // expiry bar when one is set.
               if (annotation.IsPredictivePending)
               {
                  context.DrawString($@"Pred  {annotation.PredictedEntryPrice:F2}  C4 {annotation.C4ReferencePrice:F2}", smallFont, entryColor, x, yy);
                  yy += FullRowStride;
                  if (annotation.ExpiryBar.HasValue)
                  {
                     context.DrawString($@"Exp   bar {annotation.ExpiryBar}", smallFont, LabelColor, x, yy);
                     yy += FullRowStride;
                  }
               }
               else
               {
                  // The fill-versus-prediction row is used only when both prices are known.
                  // Otherwise the planned entry price is shown.
                  if (annotation.ActualFillPrice.HasValue && annotation.PredictedEntryPrice.HasValue)
                  {
                     context.DrawString($@"Fill  {annotation.ActualFillPrice:F2}  Pred {annotation.PredictedEntryPrice:F2}", smallFont, entryColor, x, yy);
                     yy += FullRowStride;
                     if (annotation.SlippageTicks.HasValue)
                     {
                        context.DrawString($@"Slip  {annotation.SlippageTicks}t", smallFont, LabelColor, x, yy);
                        yy += FullRowStride;
                     }
                  }
                  else
                  {
                     context.DrawString($@"Entry {annotation.EntryPrice:F2}", smallFont, entryColor, x, yy);
                     yy += FullRowStride;
                  }
               }

               context.DrawString($@"SL    {annotation.StopLoss:F2}  -{annotation.StopLossTicks}t", smallFont, stopColor, x, yy);
               yy += FullRowStride;
               context.DrawString($@"TP    {annotation.TakeProfit:F2}  +{annotation.TakeProfitTicks}t", smallFont, targetColor, x, yy);
               yy += FullRowStride;
               // The reason text appears only when there is a cancel reason and it has non-empty
               // text.
               if (annotation.CancelReason != PredictiveCancelReason.None && !string.IsNullOrEmpty(annotation.CancelReasonText))
               {
                  context.DrawString("Why  " + annotation.CancelReasonText, smallFont, LabelColor, x, yy);
                  yy += FullRowStride;
               }
            }

            if (annotation.ExitType.HasValue)
            {
               // The exit row gets its text and colour from BuildPnlLabel. The win rate and the
               // fill/slippage/fee rows are extra rows that appear only in Full mode.
               var exitInfo = BuildPnlLabel(annotation, greenText, redText, pendingText, ambiguousText);
               context.DrawString(exitInfo.text, bodyFont, exitInfo.color, x, yy);
               yy += FullRowStride;
               if (draw == AnnotationDetailMode.Full)
               {
                  if (annotation.WinRateAfter.HasValue)
                  {
                     context.DrawString($@"WR    {annotation.WinRateAfter.Value:P1}", smallFont, LabelColor, x, yy);
                     yy += FullRowStride;
                  }
               }

               if (draw == AnnotationDetailMode.Full && showModelVsFillOnCards)
               {
                  if (annotation.FillPnLUsd.HasValue)
                  {
                     // This is the card's last row, so the row position is not advanced
                     // afterwards.
                     context.DrawString($@"Fill ${annotation.FillPnLUsd.Value:+0;-0} Slip ${annotation.SlippageUsd ?? 0m:+0;-0} Fee ${annotation.CommissionUsd ?? 0m:0}", smallFont, LabelColor, x, yy);
                  }
               }
            }
            else
            {
               // A trade with no exit yet shows its risk in ticks and its raw status instead of a
               // P&L row.
               context.DrawString($@"Risk  {annotation.StopLossTicks}t", smallFont, LabelColor, x, yy);
               yy += FullRowStride;
               context.DrawString($@"State {annotation.Status}", bodyFont, LabelColor, x, yy);
            }
      }
   }

   /// <summary>
   /// Each flag hides one category. A card must pass every check, so a closed live card needs both
   /// showLiveTradeCards and showClosedTradeCards.
   /// </summary>
   private bool IsCardVisible(TradeAnnotation annotation)
   {
      if (annotation.IsPredictivePending && showPendingCards == false)
      {
            return false;
      }

      if (annotation.Status == AnnotationStatus.Cancelled && ShowCancelledPredictiveCards == false)
      {
            return false;
      }

      if (annotation.Source == AnnotationSource.Live && showLiveTradeCards == false)
      {
            return false;
      }

      if (annotation.Source == AnnotationSource.Model && showHistoricalTradeCards == false)
      {
            return false;
      }

      // Closed cards are governed by showClosedTradeCards and open ones by showOpenTradeCards, so turning
      // both off hides every card.
      if (annotation.IsClosed && showClosedTradeCards == false)
      {
            return false;
      }

      if (annotation.IsClosed == false && showOpenTradeCards == false)
      {
            return false;
      }

      return true;
   }

   private string GetNotAvailableText()
   {
      return "n/a";
   }

   private static string ExitKindCode(ExitReason? exitType)
   {
      // A null exit, or any reason not listed here, is shown as OPEN.
      return exitType switch
      {
            ExitReason.LimitReached => "TP",
            ExitReason.StopLoss => "SL",
            ExitReason.BreakEven => "BE",
            ExitReason.TimeOut => "TO",
            ExitReason.CEStop => "CE",
            ExitReason.TrailingStop => "TR",
            _ => "OPEN"
      };
   }

   private (string text, Color color) BuildExitLabel(TradeAnnotation annotation, bool isLong, Color greenText, Color redText, Color pendingText, Color ambiguousText)
   {
      var side = isLong ? "L" : "S";
      // Without an exit the line shows the trade number, side and status in the plain label
      // colour.
      if (annotation.ExitType == null)
      {
            return ($@"#{annotation.TradeNo} {side} {annotation.Status}", LabelColor);
      }

      var exitInfo = BuildPnlLabel(annotation, greenText, redText, pendingText, ambiguousText);
      var ticks = annotation.ProfitLossTicksPerLot ?? 0;
      var amb = annotation.IsAmbiguousFill && showAmbiguousMarker ? " AMB" : "";
      // Takes its colour from BuildPnlLabel so it matches the full card. Trade 7, long, stopped
      // out at -8 ticks per lot, reads "#7 L SL -8t".
      return ($@"#{annotation.TradeNo} {side} {ExitKindCode(annotation.ExitType)} {ticks:+0;-0}t{amb}", exitInfo.color);
   }

   private (string text, Color color) BuildPnlLabel(TradeAnnotation annotation, Color greenText, Color redText, Color pendingText, Color ambiguousText)
   {
      // A missing per-lot or total tick count is shown as 0.
      var profitTicks = annotation.ProfitLossTicksPerLot ?? 0;
      var totalTicks = annotation.ProfitLossTicksTotal ?? 0;
      // The lot total is added only for more than one lot. Two lots at 6 ticks each with 150
      // dollars give "PnL   +6t x2=+12t / $+150".
      var totalText = annotation.Lots > 1 ? $@" x{annotation.Lots}={totalTicks:+0;-0}t" : "";
      var dollarText = annotation.DollarProfit == null ? "" : $@" / ${annotation.DollarProfit.Value:+0;-0}";

      switch (annotation.ExitType)
      {
            case ExitReason.LimitReached:
               // The plus sign here is literal, while the StopLoss case prints the raw number so a
               // negative value brings its own minus. The format "+0;-0" always shows a sign and
               // prints zero as "+0".
               return ($@"PnL   +{profitTicks}t{totalText}{dollarText}", greenText);
            case ExitReason.CEStop:
               return ($@"PnL   {profitTicks:+0;-0}t CE{totalText}{dollarText}", greenText);
            case ExitReason.TrailingStop:
               return ($@"PnL   {profitTicks:+0;-0}t TR{totalText}{dollarText}", ambiguousText);
            case ExitReason.StopLoss:
               return ($@"PnL   {profitTicks}t SL{totalText}{dollarText}", redText);
            case ExitReason.BreakEven:
               // BreakEven and the fallback case leave out the lot total and show only ticks and
               // dollars.
               return ($@"PnL   {profitTicks:+0;-0}t BE{dollarText}", pendingText);
            default:
               return ($@"PnL   {profitTicks:+0;-0}t TO{dollarText}", LabelColor);
      }
   }

   private static int RoundToTicks(decimal value, decimal smallTickStep)
   {
      // Rounds to the nearest whole tick with halves rounded away from zero: 0.375 / 0.25 = 1.5
      // gives 2, and 1.13 / 0.25 = 4.52 gives 5. A step of zero or less returns 0.
      return smallTickStep > 0m ? (int)Math.Round(value / smallTickStep, MidpointRounding.AwayFromZero) : 0;
   }

   private decimal WinRatePercent(int wins, int losses)
   {
      // 3 wins and 1 loss give 75. No trades give 0 instead of dividing by zero.
      return wins + losses <= 0 ? 0m : 100m * wins / (wins + losses);
   }

   private static Color ParseHexColor(string raw, Color fallback)
   {
      if (string.IsNullOrWhiteSpace(raw))
      {
            return fallback;
      }

      // Six hex digits are read as RRGGBB and made fully opaque, so "#FF8000" gives alpha 255, red
      // 255, green 128, blue 0. Eight digits are read as AARRGGBB.
      var clean = raw.Trim().TrimStart('#');
      try
      {
            if (clean.Length == 6)
            {
               return Color.FromArgb(255, Convert.ToByte(clean[..2], 16), Convert.ToByte(clean.Substring(2, 2), 16), Convert.ToByte(clean.Substring(4, 2), 16));
            }

            if (clean.Length == 8)
            {
               return Color.FromArgb(Convert.ToByte(clean[..2], 16), Convert.ToByte(clean.Substring(2, 2), 16), Convert.ToByte(clean.Substring(4, 2), 16), Convert.ToByte(clean.Substring(6, 2), 16));
            }
      }
      catch
      {
      }

      return fallback;
   }

   private DateTime ConvertToSessionTime(DateTime value)
   {
      // Times with Unspecified kind are treated as already being UTC, not as local time.
      var utc = value.Kind switch
      {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => TimeZoneInfo.ConvertTimeToUtc(value, TimeZoneInfo.Local),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
      };

      return TimeZoneInfo.ConvertTimeFromUtc(utc, sessionTimeZone.Value);
   }

   private static int GetTradingDayKey(DateTime sessionTime, TimeSpan startTime, TimeSpan endTime)
   {
      // Returns the trading day as a yyyyMMdd integer, or -1 when the time is outside the session.
      // The session may start up to 30 seconds early, but the end is exclusive with no tolerance.
      var clockTime = sessionTime.TimeOfDay;
      var date = sessionTime.Date;
      var tolerance = TimeSpan.FromSeconds(30.0);

      // Same-day session: only times from start minus 30 s up to the end count, and they take the
      // calendar date's key.
      if (startTime < endTime)
      {
            if (clockTime < startTime - tolerance || clockTime >= endTime)
            {
               return -1;
            }

            return date.Year * 10000 + date.Month * 100 + date.Day;
      }

      // Overnight session, where start is at or after end: times from the start onward belong to
      // today's key, and times before the end belong to the previous day's. With start 18:00 and
      // end 17:00, a time of 02:00 on day D gives the key for day D-1.
      if (clockTime >= startTime - tolerance)
      {
            return date.Year * 10000 + date.Month * 100 + date.Day;
      }

      if (clockTime < endTime)
      {
            var prev = date.AddDays(-1.0);
            return prev.Year * 10000 + prev.Month * 100 + prev.Day;
      }

      return -1;
   }

   private static bool TryParseSessionTime(string raw, out TimeSpan value)
   {
      value = default;
      if (string.IsNullOrWhiteSpace(raw))
      {
            return false;
      }

      // The strict "hh:mm" or "h:mm" forms are tried first. If both fail, the general TimeSpan
      // parser is tried, so a value like "9:30:15" is also accepted.
      return TimeSpan.TryParseExact(raw.Trim(), new[] { "hh\\:mm", "h\\:mm" }, CultureInfo.InvariantCulture, out value) || TimeSpan.TryParse(raw.Trim(), CultureInfo.InvariantCulture, out value);
   }

   private void ValidateLicense(string licenseKey)
   {
      _ = IsLicenseActive;
   }

   private void TouchUtcClock(string source)
   {
      _ = DateTime.UtcNow;
   }

   private void DrawUnauthorizedMessage(RenderContext context)
   {
      // The machine id is shown in the panel together with the licence error message.
      var serial = MachineIdentity.ComputeMachineId();
      var message = $@"❌ Unauthorized{"\n"}Please enter a valid License Key in the indicator settings{"\n"}{LicenseError.Message}{"\n"}Machine ID: {serial}";
      var clip = context.ClipBounds;
      var panel = new Rectangle(clip.X + 40, clip.Y + 40, 520, 100);

      context.FillRectangle(Color.FromArgb(210, 15, 15, 15), panel);
      var font = new RenderFont("Consolas", 11f);
      // Each line of the message is drawn 16 px below the previous one. The four lines end about
      // 72 px into the 100 px panel.
      var lines = message.Split('\n');
      var y = panel.Y + 8;
      foreach (var line in lines)
      {
            context.DrawString(line, font, Color.OrangeRed, panel.X + 8, y);
            y += 16;
      }
   }

   private void ReopenStatsWindow()
   {
      // Any existing window is closed first, with errors ignored, so at most one stats window is
      // referenced at a time.
      if (statsWindow != null)
      {
            try
            {
               statsWindow.Close();
            }
            catch
            {
            }

            statsWindow = null;
      }

      // Only Floating mode opens a window. Any other mode leaves no window after this call.
      if (statsWindowMode != StatsWindowMode.Floating)
      {
            return;
      }

      // The three callbacks let the window switch the indicator between compact and full display,
      // or turn the window off. UpdateStatsWindow then fills it straight away.
      statsWindow = new StatsFloatWindow("SollaRex", SetCompactMode, SetFullMode, TurnOffStatsWindow);
      statsWindow.Show();
      UpdateStatsWindow();
   }

   private void SetCompactMode()
   {
      // The mode is changed before the refresh so that the window redraws in the new mode.
      StatsDisplayMode = StatsDisplayMode.Compact;
      UpdateStatsWindow();
   }

   private void SetFullMode()
   {
      StatsDisplayMode = StatsDisplayMode.Full;
      UpdateStatsWindow();
   }

   /// <summary>
   /// The reference is not cleared here. The next ReopenStatsWindow or CloseStatsWindow closes and
   /// nulls it.
   /// </summary>
   private void TurnOffStatsWindow()
   {
      StatsWindowMode = StatsWindowMode.Off;
      try
      {
            statsWindow?.Close();
      }
      catch
      {
      }
   }

   private void CloseStatsWindow()
   {
      // Does nothing when no window is open, so it can be called more than once.
      if (statsWindow == null)
      {
            return;
      }

      try
      {
            statsWindow.Close();
      }
      catch
      {
      }

      statsWindow = null;
   }

   internal static System.Windows.Media.Color ToMediaColor(Color color)
   {
      // Copies the four ARGB channels one to one into the WPF colour type.
      return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
   }

   internal static void ApplySeriesStyle(ValueDataSeries series, Color renderColor, int width)
   {
      // Both the WPF colour and the render colour are set so that the two stay in step.
      series.Color = ToMediaColor(renderColor);
      series.RenderColor = renderColor;
      series.Width = width;
   }

   private ExitReason ClassifyExit()
   {
      // A trailing stop takes priority. Without break-even applied, any stop exit counts as a
      // plain stop loss.
      if (activeTrade.TrailingActivated) return ExitReason.TrailingStop;
      if (!activeTrade.BreakEvenApplied) return ExitReason.StopLoss;
      var tickSize = GetTickSize();
      // A stop within half a tick of entry counts as break-even. With a 0.25 tick the tolerance is
      // 0.125, so a stop moved 0.25 past entry still classifies as StopLoss.
      var epsilon = tickSize > 0m ? tickSize / 2m : 0.0001m;
      return Math.Abs(activeTrade.StopLoss - activeTrade.EntryPrice) <= epsilon
            ? ExitReason.BreakEven : ExitReason.StopLoss;
   }

   private ExitReason ClassifyExitAlt()
   {
      // Applies the same checks in the same order as ClassifyExit, so the same trade state gives
      // the same reason.
      if (activeTrade.TrailingActivated) return ExitReason.TrailingStop;
      if (!activeTrade.BreakEvenApplied) return ExitReason.StopLoss;
      var tickSize = GetTickSize();
      var epsilon = tickSize > 0m ? tickSize / 2m : 0.0001m;
      return Math.Abs(activeTrade.StopLoss - activeTrade.EntryPrice) <= epsilon
            ? ExitReason.BreakEven : ExitReason.StopLoss;
   }

}
