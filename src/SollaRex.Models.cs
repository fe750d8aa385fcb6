/*
 * Defines the nested data holders that the SollaRex indicator uses: chart cards, a per-bar cache,
 * bid/ask signals, live trade state, footprint check results, pending close-entry signals,
 * equity-curve points, time windows, trade annotations and predictive pending entries. Apart from
 * a few computed or alias properties, the classes hold no behaviour, so all rules about when
 * values change live in the code that fills them. Several types give one value two names, such as
 * Bar/BarIndex, TradeCount/Bar and SetupBarIndex/SetupBar, and both names read and write the same
 * storage. Init-only and required members decide which values stay fixed once an object is built.
 */
using System;
using System.Drawing;

namespace ATAS.Indicators
{
    public partial class SollaRex : Indicator
    {
        private sealed partial class CardEntry
        {
            /// <summary>
            /// These backing fields are readonly and are set only through the init accessors below,
            /// so a card cannot move or change colour after it is created and a new entry has to be
            /// built instead.
            /// </summary>
            private readonly int bar;
            private readonly Color color;
            private readonly bool top;

            public int Bar { get => bar; init => bar = value; }

            /// <summary>
            /// Alias that writes through Bar into the same field, so if an initializer sets both,
            /// the one listed last wins: { Bar = 5, BarIndex = 7 } leaves Bar at 7.
            /// </summary>
            public int BarIndex { get => Bar; init => Bar = value; }

            /// <summary>
            /// Defaults to an empty string rather than null, so readers can use Text without a null
            /// check.
            /// </summary>
            public string Text { get; init; } = "";

            public Color Color { get => color; init => color = value; }

            /// <summary>
            /// Top cards stack above the bar's high, the others below its low.
            /// </summary>
            public bool Top { get => top; init => top = value; }

            public int Priority { get; init; }
        }

        /// <summary>
        /// All setters are public, so a cached bar's values can be overwritten in place rather than
        /// replaced with a new object.
        /// </summary>
        private sealed class BarCache
        {
            public int SegmentId { get; set; }

            public decimal TypicalPrice { get; set; }

            public decimal Volume { get; set; }
        }

        private sealed class BarSignal
        {
            public decimal Price { get; init; }

            public decimal Bid { get; init; }

            public decimal Ask { get; init; }

            /// <summary>
            /// Computed on each read and not stored: Bid 120 and Ask 80 give Volume 200. Because
            /// Bid and Ask are init-only, the sum cannot change after the signal is built.
            /// </summary>
            public decimal Volume => Bid + Ask;
        }

        private sealed partial class ActiveTrade
        {
            /// <summary>
            /// Every field except takeProfit can change after creation, so the same trade object is
            /// updated in place for as long as the trade is tracked.
            /// </summary>
            private int entryFilledQty;
            private int exitFilledQty;
            private int actualFilledLots;
            private decimal stopLoss;
            /// <summary>
            /// Readonly with an init-only property, unlike stopLoss, so the target is fixed at
            /// creation while the stop can be moved later.
            /// </summary>
            private readonly decimal takeProfit;
            private bool breakEvenApplied;
            private bool trailingActivated;
            private int reversalCount;
            private int lastProcessedBar;
            private bool sameBarExit;
            private bool exitStatsRecorded;
            private bool exitOrderSubmitted;
            private int mfeTicks;
            private int maeTicks;
            private int givebackTicks;

            /// <summary>
            /// The entry, exit and actual-lot counters are independent fields with no link between
            /// them here, so code that updates one must keep the others consistent itself.
            /// </summary>
            public int EntryFilledQty { get => entryFilledQty; set => entryFilledQty = value; }

            public int ExitFilledQty { get => exitFilledQty; set => exitFilledQty = value; }

            public int ActualFilledLots { get => actualFilledLots; set => actualFilledLots = value; }

            public decimal StopLoss { get => stopLoss; set => stopLoss = value; }

            public decimal TakeProfit { get => takeProfit; init => takeProfit = value; }

            public int Lots { get => lots; init => lots = value; }

            public bool BreakEvenApplied { get => breakEvenApplied; set => breakEvenApplied = value; }

            public decimal TrailingStopPrice { get => trailingStopPrice; set => trailingStopPrice = value; }

            public bool TrailingActivated { get => trailingActivated; set => trailingActivated = value; }

            public int ReversalCount { get => reversalCount; set => reversalCount = value; }

            public int LastProcessedBar { get => lastProcessedBar; set => lastProcessedBar = value; }

            public bool SameBarExit { get => sameBarExit; set => sameBarExit = value; }

            public bool ExitStatsRecorded { get => exitStatsRecorded; set => exitStatsRecorded = value; }

            public bool ExitOrderSubmitted { get => exitOrderSubmitted; set => exitOrderSubmitted = value; }

            // ─── Intraexcursion performance ───
            public int MfeTicks { get => mfeTicks; set => mfeTicks = value; }   // Maximum Favorable Excursion (peak profit, best unrealized open)
            public int MaeTicks { get => maeTicks; set => maeTicks = value; }   // Maximum Adverse Excursion (worst drawdown)
            /// <summary>
            /// Stored rather than computed here, so it holds whatever value was last assigned.
            /// Following the formula in the comment, an MFE of 12 ticks and a realized profit of 5
            /// ticks give 7 giveback ticks.
            /// </summary>
            public int GivebackTicks { get => givebackTicks; set => givebackTicks = value; }  // MFE - realized profit (unrealized pullback lost)
        }

        /// <summary>
        /// HasAbsorption and HasImbalance are separate properties and are not derived from the
        /// per-side flags, so whoever fills a result must make them agree. Setting HasLowAbsorption
        /// alone leaves HasAbsorption false.
        /// </summary>
        private sealed class FootprintCheckResult
        {
            public int BarIndex { get; set; }
            public TradeDirection Direction { get; set; }
            public FootprintCheckStatus Status { get; set; }
            public string Reason { get; set; } = "";
            public bool HasLowAbsorption { get; set; }
            public bool HasHighAbsorption { get; set; }
            public bool HasBullishImbalance { get; set; }
            public bool HasBearishImbalance { get; set; }
            public bool HasAbsorption { get; set; }
            public bool HasImbalance { get; set; }
        }

        /// <summary>
        /// A close-entry signal waiting for its footprint data, retried by RetryPendingEntries.
        /// </summary>
        private sealed class AnnotationEntry
        {
            public string Id { get; set; } = "";
            public int SignalBar { get; set; }
            public int CreatedAtBar { get; set; }
            public DateTime CreatedAtTime { get; set; }
            public TradeDirection Direction { get; set; }
            public decimal PlannedEntryPrice { get; set; }
            public decimal StopLossPrice { get; set; }
            public decimal TakeProfitPrice { get; set; }
            /// <summary>
            /// RetryCount starts at 0 and LastRetryTime at default(DateTime), which is
            /// DateTime.MinValue, until a retry assigns them.
            /// </summary>
            public int RetryCount { get; set; }
            public DateTime LastRetryTime { get; set; }
            public bool PatternConfirmed { get; set; }
            public string Reason { get; set; } = "";
            public decimal ArrowOffset { get; set; }
            public bool FootprintConfirmed { get; set; }
            public bool MarkerDrawn { get; set; }
        }

        /// <summary>
        /// One point of the stats window's equity curve: the equity after TradeCount closed trades.
        /// </summary>
        private sealed class BarSnapshot
        {
            /// <summary>
            /// Equity is a double while prices elsewhere are decimal, so converting decimal amounts
            /// into it can lose precision.
            /// </summary>
            public double Equity { get; init; }
            public int TradeCount { get; init; }
            // alias for backward compat
            public int Bar { get => TradeCount; init => TradeCount = value; }
        }

        /// <summary>
        /// Nothing here checks that Start comes before End. Enabled defaults to true, so a new
        /// record is active unless it is switched off.
        /// </summary>
        private sealed class OrderRecord
        {
            public TimeSpan Start { get; set; }
            public TimeSpan End { get; set; }
            public bool Enabled { get; set; } = true;
        }

        // ─── Trade Annotation ───

        private sealed class TradeAnnotation
        {
            public string TradeId { get; set; } = "";
            public int TradeNo { get; set; }
            public AnnotationSource Source { get; set; }
            public AnnotationStatus Status { get; set; }

            /// <summary>
            /// Every required member must be set in the object initializer or the code will not
            /// compile. EntryBar, EntryPrice, TakeProfit and TakeProfitTicks keep setters and can
            /// change later, while Direction, StopLoss, Lots and StopLossTicks are init-only and
            /// stay fixed.
            /// </summary>
            public required int EntryBar { get; set; }
            public DateTime EntryTime { get; set; }
            public DateTime? ExitTime { get; set; }

            public required TradeDirection Direction { get; init; }

            public required decimal EntryPrice { get; set; }
            public required decimal StopLoss { get; init; }
            public required decimal TakeProfit { get; set; }
            public required int Lots { get; init; }

            public required int StopLossTicks { get; init; }
            public required int TakeProfitTicks { get; set; }

            /// <summary>
            /// The AtEntry totals are required and init-only, so they are fixed when the annotation
            /// is made, while the After counterparts below are nullable and stay null until
            /// assigned.
            /// </summary>
            public required long SumWinTicksAtEntry { get; init; }
            public required long SumLossTicksAtEntry { get; init; }

            /// <summary>
            /// These exit fields are nullable and stay null until they are assigned, which lets
            /// readers tell an unset result from a real zero.
            /// </summary>
            public int? ExitBar { get; set; }
            public ExitReason? ExitType { get; set; }
            public int? ProfitLossTicksPerLot { get; set; }
            public int? ProfitLossTicksTotal { get; set; }
            public decimal? DollarProfit { get; set; }

            // ─── Intraexcursion performance ───
            public int MfeTicks { get; set; }   // Maximum Favorable Excursion (peak profit, best unrealized open)
            public int MaeTicks { get; set; }   // Maximum Adverse Excursion (worst drawdown)
            public int GivebackTicks { get; set; }  // MFE - realized profit (unrealized pullback lost)
            /// <summary>
            /// Stored as its own value and not computed from MfeTicks or GivebackTicks here, so it
            /// must be set alongside them to stay in step.
            /// </summary>
            public decimal MfeCapturePct { get; set; }

            public long? SumWinTicksAfter { get; set; }
            public long? SumLossTicksAfter { get; set; }
            public decimal? WinRateAfter { get; set; }

            public bool IsClosed { get; set; }
            public bool IsAmbiguousFill { get; set; }
            public string ErrorText { get; set; } = "";

            // ─── Live execution audit ───
            public StrategyRunMode RunModeUsed { get; set; }
            public string CardLabel { get; set; } = "";

            // ─── Predictive audit fields ───
            public decimal? PredictedEntryPrice { get; set; }
            public decimal? ActualFillPrice { get; set; }
            public decimal? C4ReferencePrice { get; set; }
            public int? SlippageTicks { get; set; }
            public string EntryOrderType { get; set; } = "";
            public int? ExpiryBar { get; set; }
            public PredictiveCancelReason CancelReason { get; set; }
            public string CancelReasonText { get; set; } = "";
            public DateTime? FillTimeUtc { get; set; }
            public bool IsPredictivePending { get; set; }
            public bool? PostFillC5FootprintOk { get; set; }

            // ─── PnL / Slippage / Commission audit ───
            public decimal? ModelPnLUsd { get; set; }
            public decimal? FillPnLUsd { get; set; }
            public decimal? SlippageUsd { get; set; }
            public decimal? CommissionUsd { get; set; }
        }

        /// <summary>
        /// Status starts as Pending, so a newly built object counts as pending until code changes
        /// it.
        /// </summary>
        private sealed class PredictivePending
        {
            public string Id { get; set; } = "";
            public TradeDirection Direction { get; set; }
            public int SetupBarIndex { get; set; }                // C4 bar index
            public int ExpectedTriggerBarIndex { get; set; }      // C5 bar index
            public int ExpiryBar { get; set; }                    // TTL expiry bar index
            public int ExpiryBars { get; set; }                   // TTL bars count
            public decimal C4High { get; set; }
            public decimal C4Low { get; set; }
            public decimal C4Close { get; set; }
            public decimal PredictedEntryPrice { get; set; }
            public decimal StopLossPrice { get; set; }
            public decimal TakeProfitPrice { get; set; }
            public decimal ArrowOffset { get; set; }
            public int PlannedLots { get; set; }
            /// <summary>
            /// EntryOrderId and Annotation are nullable and start as null.
            /// </summary>
            public string? EntryOrderId { get; set; }
            public TradeAnnotation? Annotation { get; set; }
            public string TradeId { get; set; } = "";
            public bool LiveOrderSubmitted { get; set; }           // Live: order submitted to broker
            public PredictivePendingStatus Status { get; set; } = PredictivePendingStatus.Pending;
            public PredictiveCancelReason CancelReason { get; set; }
            public string CancelReasonText { get; set; } = "";
            public bool? PostFillC5FootprintOk { get; set; }
            // aliases for backward compat
            public int SetupBar { get => SetupBarIndex; set => SetupBarIndex = value; }
            public decimal PredictedEntry { get => PredictedEntryPrice; set => PredictedEntryPrice = value; }
            public decimal StopLoss { get => StopLossPrice; set => StopLossPrice = value; }
            public decimal TakeProfit { get => TakeProfitPrice; set => TakeProfitPrice = value; }
        }
    }
}
