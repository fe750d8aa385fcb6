/*
 * Holds the settings and running state of a chart indicator that produces long and short trade
 * signals, draws VWAP bands and trade cards, and keeps trade statistics. Each parameter property
 * first clamps its input to a legal range. Only when the stored value actually changes does it
 * either make the platform recompute every bar or, for display-only switches, just redraw.
 * ResetState and SetSeriesHidden clear per-run collections and hide the output series, and
 * ApplySeriesColors styles that same set of series. UpdateStatsWindow builds a stats snapshot and
 * an equity curve on the calling thread, then hands them to a separate window on the WPF UI thread
 * through the application dispatcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Drawing;
using System.Linq;
using ATAS.Indicators;
using OFT.Attributes;

namespace ATAS.Indicators
{
    [DisplayName("SollaRex")]
    [Category("Custom Indicators")]
    public partial class SollaRex : Indicator
    {
        #region License

        /// <summary>
        /// Result of the license check; IsLicenseActive reads nothing from it except its IsValid
        /// flag.
        /// </summary>
        private Licensing.LicenseResult LicenseError;
        /// <summary>
        /// Statistics window; UpdateStatsWindow returns at once while this is null, so nothing is
        /// pushed until a window has been assigned.
        /// </summary>
        private StatsFloatWindow statsWindow;
        private StatsWindowMode statsWindowMode;

        /// <summary>
        /// Backing store for LicenseKey; that property's setter neither validates the key nor
        /// triggers a recalculation, unlike most other parameters.
        /// </summary>
        private string licenseKey;
        private bool IsLicenseActive => LicenseError.IsValid;

        #endregion 

        #region Fields

        private Color labelColor;
        private int labelSize;
        private int cardHorizontalOffset;
        private bool enableLong;
        private bool enableShort;
        private decimal riskRewardRatio;
        private int maxLookaheadBars;
        private int minStopTicks;
        private int maxStopTicks;
        private StrategyRunMode strategyRunMode;
        private BacktestExecutionModel backtestExecutionModel;
        private bool usePredictiveRangeEntry;
        private int trendCandleTicks;
        private int reversalCandleTicks;
        private int predictiveEntryOffsetTicks;
        private int predictiveOrderExpiryBars;
        private bool cancelOnOppositeBreak;
        private bool cancelOnSessionEnd;
        private bool cancelOnFilterInvalid;
        private int maxPredictiveSlippageTicks;
        private PredictiveEntryOrderType predictiveEntryOrderType;
        private int predictiveStopLimitOffsetTicks;
        private PredictiveVolumeDeltaScope predictiveVolumeDeltaScope;
        private int oppositeBreakBufferTicks;
        private bool postFillValidationExit;
        private PredictiveFootprintMode predictiveFootprintMode;
        private bool showPendingCards;
        private bool showCancelledPredictiveCards;
        /// <summary>
        /// Of type PredictivePending; ResetState sets it to null together with activeTrade, so code
        /// reading it after a reset has to handle null.
        /// </summary>
        private PredictivePending strategyState;
        private int lastEntryBar;
        private bool modeLogged;
        private ExitMode exitMode;
        private int reversalCandlesRequired;
        private int trailingStopTicks;
        private int entryBarBuffer;
        private int lotSize;
        private int maxPositionLots;
        private int breakEvenTicks;
        private decimal pricePerTick;
        private bool autoDetectTick;
        private ProtectiveStopOrderType slOrderType;
        private ProtectiveTargetOrderType tpOrderType;
        private int minBarsBetweenEntries;
        private bool liveStatsBrokerFillsOnly;
        private SameBarFillPolicy sameBarFillPolicy;
        private OcoMode ocoMode;
        private bool enableHealthCheck;
        private int healthCheckIntervalSeconds;
        private int waitingFlatTimeoutSeconds;
        private int exitSubmittedTimeoutSeconds;
        private int maxFlattenRetries;
        private bool flattenUnknownOnStartup;
        private decimal dailyMaxLoss;
        private decimal initialCapital;
        private decimal marginPerContract;
        private bool session1Enabled;
        private string session1Start;
        private string session1End;
        private bool session2Enabled;
        private string session2Start;
        private string session2End;
        private bool session3Enabled;
        private string session3Start;
        private string session3End;
        /// <summary>
        /// List of OrderRecord entries; ResetState leaves it untouched, unlike the card, event and
        /// annotation lists it does clear.
        /// </summary>
        private readonly List<OrderRecord> recordedTrades;
        private SizingMode sizingMode;
        private int kellyLookbackTrades;
        private decimal kellyMaxRiskPct;
        private int maxMartingaleLots;
        private decimal maxMartingaleDebtUsd;
        private bool kellyCanSkipTrade;
        private string riskNote;
        private FootprintFilterMode footprintFilterMode;
        private decimal imbalanceRatioPct;
        private decimal minImbalanceVolume;
        private int stackedImbalanceLevels;
        private int imbalanceLookbackBars;
        private int absorptionLookbackBars;
        private decimal absorptionEdgePct;
        private decimal minAbsorptionVolume;
        private decimal absorptionCloseRejectPct;
        private bool useDeltaConfirmForAbsorption;
        private bool showFootprintMarkers;
        private bool footprintFailOpen;
        private int footprintMarkerLookbackBars;
        private bool footprintDataOk;
        private int footprintErrorCount;
        private int lastFootprintOkBar;
        private int lastFootprintErrorBar;
        private string statusMessage;
        /// <summary>
        /// Maps an int key to its list of BarSignal entries; ResetState does not clear this map, so
        /// its entries outlive a reset unless emptied somewhere else.
        /// </summary>
        private readonly Dictionary<int, List<BarSignal>> signalsByBar;
        private readonly List<CardEntry> cardHistory;
        private bool enableFastFootprintRetry;
        private int footprintRetryIntervalMs;
        private int maxFootprintRetryCount;
        private int maxDelayedEntryBars;
        private int footprintRetryRecentBars;
        private bool treatEmptyClusterAsDataNotReady;
        private bool drawDelayedFootprintMarkers;
        private bool allowDelayedFootprintEntry;
        private int maxDelayedEntryDeviationTicks;
        private readonly List<AnnotationEntry> annotations;
        /// <summary>
        /// This set and the fill-ID set below are both emptied in ResetState, so any membership
        /// check made after a reset starts from an empty set.
        /// </summary>
        private readonly HashSet<string> processedOrderIds;
        private readonly HashSet<string> processedFillIds;
        private bool enableVwapFilter;
        private bool showVwap;
        private string vwapSessionStart;
        private string vwapSessionEnd;
        private decimal vwapStdLevel1;
        private decimal vwapStdLevel2;
        private decimal vwapStdLevel3;
        private decimal vwapZoneTolerance;
        private bool vwapPlusInnerLong;
        private bool vwapPlusInnerShort;
        private bool vwapMinusInnerLong;
        private bool vwapMinusInnerShort;
        private bool vwapPlus12Long;
        private bool vwapPlus12Short;
        private bool vwapMinus12Long;
        private bool vwapMinus12Short;
        private bool vwapPlus23Long;
        private bool vwapPlus23Short;
        private bool vwapMinus23Long;
        private bool vwapMinus23Short;
        private bool vwapPlusBeyondLong;
        private bool vwapPlusBeyondShort;
        private bool vwapMinusBeyondLong;
        private bool vwapMinusBeyondShort;
        private bool enableVolumeFilter;
        private decimal minTotalVolume;
        private bool enableDeltaLongFilter;
        private decimal deltaLongMinThreshold;
        private bool enableDeltaShortFilter;
        private decimal deltaShortMaxThreshold;
        /// <summary>
        /// UpdateStatsWindow swaps this to Compact for one call when it is None and then writes the
        /// previous value back.
        /// </summary>
        private StatsDisplayMode statsDisplayMode;
        private EquityCurveDisplayMode equityCurveDisplay;
        private int lineLength;
        private int tradeLineWidth;
        private bool showTradeLines;
        private bool showTradeLabels;
        private bool showHistoricalTradeCards;
        private bool showLiveTradeCards;
        private bool showOpenTradeCards;
        private bool showClosedTradeCards;
        private int maxVisibleTradeCards;
        private AnnotationDetailMode annotationDetailMode;
        private bool showModelVsFillOnCards;
        private bool showAmbiguousMarker;
        private bool compactWhenCrowded;
        private int compactThreshold;
        private decimal commissionPerContractPerSideUsd;
        private decimal exchangeFeesPerContractPerSideUsd;
        private ActiveTrade activeTrade;
        private string lastCardTitle;
        private string lastCardBody;
        private bool isCardActive;
        private int activeCardBar;
        private HaltReason haltReason;
        private string activeTradeId;
        private DateTime entryLockUntilUtc;
        private DateTime stateChangedUtc;
        private DateTime lastHealthCheckTime;
        private string healthStatus;
        private string healthAction;
        private int reconnectCount;
        private string lastCommand;
        private int lastCommandBar;
        private readonly HashSet<int> suppressedBars;
        private readonly Queue<int> deferredBarQueue;
        private bool isRangeChart;
        private int rangeSize;
        private bool chartInfoDumped;
        private int tradeCount;
        private int winCount;
        private int lossCount;
        private int breakEvenCount;
        private int timeoutCount;
        private long netTicks;
        private long sumWinTicks;
        private long sumLossTicks;
        /// <summary>
        /// Passed to the stats window as a double, together with initialCapital, on each successful
        /// UpdateStatsWindow call.
        /// </summary>
        private decimal simNetUsd;
        private decimal fillNetUsd;
        private decimal slippageUsd;
        private decimal feesUsd;
        private long modelTicksSum;
        private int modelTradeCount;
        private decimal fillPnlSum;
        private int fillTradeCount;
        private long exAmbiguousTicksSum;
        private int exAmbiguousTradeCount;
        private long ambiguousTicksSum;
        private int ambiguousTradeCount;
        private long sumMfeTicks;
        private long sumMaeTicks;
        private long sumGivebackTicks;
        private int excursionTradeCount;
        private int maxWinStreak;
        private int maxLossStreak;
        private int winRun;
        private int lossRun;
        private long totalLots;
        private int peakLots;
        private int ambiguousBarCount;
        private decimal martingaleDebt;
        private decimal maxDrawdownPct;
        private decimal drawdownBaseEquity;
        private decimal drawdownRunLoss;
        private int endedLossRun;
        private readonly Dictionary<int, int> lossRunHistogram;
        private int drawdownRunCount;
        private int doublingCount;
        private readonly List<DateTime> doublingTimes;
        private readonly List<int> doublingBars;
        private int longWins;
        private int longLosses;
        private int shortWins;
        private int shortLosses;
        private long longWinTicks;
        private long longLossTicks;
        private long shortWinTicks;
        private long shortLossTicks;
        private readonly Queue<bool> recentOutcomes;
        private int recentWins;
        private decimal kellyFraction;
        private int kellyContracts;
        private int dayStartBar;
        private decimal dailyLoss;
        private bool isHalted;
        private bool isExpectancyValid;
        /// <summary>
        /// BarCache values keyed by int; like signalsByBar, this dictionary is not cleared by
        /// ResetState.
        /// </summary>
        private readonly Dictionary<int, BarCache> vwapPoints;
        private int vwapSegmentId;
        private bool barCacheBuilt;
        private bool isTradeLogDirty;
        private readonly List<TradeAnnotation> liveCards;
        private readonly object syncLock;
        private readonly List<TradeAnnotation> completedEvents;
        private int eventCounter;
        /// <summary>
        /// Every ValueDataSeries field from here down is listed in both SetSeriesHidden and
        /// ApplySeriesColors; a new series has to be added to both methods to be hidden and styled
        /// with the others.
        /// </summary>
        private readonly ValueDataSeries vwapSeries;
        private readonly ValueDataSeries vwapUpper1Series;
        private readonly ValueDataSeries vwapUpper2Series;
        private readonly ValueDataSeries vwapUpper3Series;
        private readonly ValueDataSeries vwapLower1Series;
        private readonly ValueDataSeries vwapLower2Series;
        private readonly ValueDataSeries vwapLower3Series;
        private readonly ValueDataSeries vwapStdDevSeries;
        private readonly ValueDataSeries equitySeries;
        /// <summary>
        /// Fallback bar position: when CurrentBar is negative, UpdateStatsWindow counts the bars as
        /// seriesIndex + 1.
        /// </summary>
        private int seriesIndex;
        private readonly ValueDataSeries longSeries;
        private readonly ValueDataSeries shortSeries;
        private readonly ValueDataSeries longSetupSeries;
        private readonly ValueDataSeries shortSetupSeries;
        private readonly ValueDataSeries longStopSeries;
        private readonly ValueDataSeries longTargetSeries;
        private readonly ValueDataSeries shortStopSeries;
        private readonly ValueDataSeries shortTargetSeries;

        #endregion

        #region Parameters

        // ── License ────────────────────────────────────────────────────────────
        [Parameter]
        [Display(Name = "License Key", Description = "Please enter your License Key in the settings panel", GroupName = "License", Order = 0)]
        public string LicenseKey { get => licenseKey; set => licenseKey = value; }

        // ── Signal ─────────────────────────────────────────────────────────────
        [Parameter]
        [Display(Name = "Enable Long", GroupName = "Signal", Order = 10)]
        public bool EnableLong { get => enableLong; set { if (value != enableLong) { enableLong = value; RecalculateValues(); } } }

        /// <summary>
        /// As with Enable Long, assigning the value already stored returns without work; only a
        /// real change reruns RecalculateValues and so recomputes every bar.
        /// </summary>
        [Parameter]
        [Display(Name = "Enable Short", GroupName = "Signal", Order = 11)]
        public bool EnableShort { get => enableShort; set { if (value != enableShort) { enableShort = value; RecalculateValues(); } } }

        /// <summary>
        /// The ratio is used as the take-profit multiplier, according to the label.
        /// </summary>
        [Parameter]
        [Display(Name = "Risk:Reward (TP multiplier)", GroupName = "Signal", Order = 12)]
        public decimal RiskRewardRatio
        {
            get => riskRewardRatio;
            set
            {
                // Zero or negative input is replaced by 1 before the comparison, so entering -2
                // while the ratio is already 1 leaves it at 1 and triggers no recalculation.
                var v = value <= 0m ? 1m : value;
                if (v != riskRewardRatio) { riskRewardRatio = v; RecalculateValues(); }
            }
        }

        /// <summary>
        /// Values below 1 become 1, so entering 0 and entering 1 both store 1 and at least one
        /// lookahead bar is always allowed.
        /// </summary>
        [Parameter]
        [Display(Name = "Max Lookahead Bars", GroupName = "Signal", Order = 13)]
        public int MaxLookaheadBars
        {
            get => maxLookaheadBars;
            set
            {
                var v = value < 1 ? 1 : value;
                if (v != maxLookaheadBars) { maxLookaheadBars = v; RecalculateValues(); }
            }
        }

        /// <summary>
        /// Negative input is stored as 0, the value the label names as off.
        /// </summary>
        [Parameter]
        [Display(Name = "Min Stop Ticks (0 = off)", GroupName = "Signal", Order = 14)]
        public int MinStopTicks
        {
            get => minStopTicks;
            set
            {
                var v = value < 0 ? 0 : value;
                if (v != minStopTicks) { minStopTicks = v; RecalculateValues(); }
            }
        }

        /// <summary>
        /// Same clamp to 0 as MinStopTicks; the setter does not compare it with MinStopTicks, so
        /// the two can be set in either order without one rejecting the other.
        /// </summary>
        [Parameter]
        [Display(Name = "Max Stop Ticks (0 = off)", GroupName = "Signal", Order = 15)]
        public int MaxStopTicks
        {
            get => maxStopTicks;
            set
            {
                var v = value < 0 ? 0 : value;
                if (v != maxStopTicks) { maxStopTicks = v; RecalculateValues(); }
            }
        }

        // ── Run Mode ───────────────────────────────────────────────────────────
        [Parameter]
        [Display(Name = "Strategy Run Mode", GroupName = "Run Mode", Order = 1)]
        public StrategyRunMode StrategyRunMode
        {
            get => strategyRunMode;
            set
            {
                if (strategyRunMode == value)
                    return;

                // ApplyModeOverrides runs before RecalculateValues so that the recompute sees
                // whatever settings the overrides leave in place, not those of the previous mode.
                strategyRunMode = value;
                ApplyModeOverrides();
                RecalculateValues();
            }
        }

        /// <summary>
        /// An equal value returns early; any change to the execution model recomputes all bars.
        /// </summary>
        [Parameter]
        [Display(Name = "Backtest Execution Model", GroupName = "Run Mode", Order = 2)]
        public BacktestExecutionModel BacktestExecutionModel
        {
            get => backtestExecutionModel;
            set
            {
                if (backtestExecutionModel == value)
                    return;

                backtestExecutionModel = value;
                RecalculateValues();
            }
        }

        [Parameter]
        [Display(Name = "Use Predictive Range Entry", GroupName = "Run Mode", Order = 3)]
        public bool UsePredictiveRangeEntry
        {
            get => usePredictiveRangeEntry;
            set
            {
                if (usePredictiveRangeEntry == value)
                    return;

                usePredictiveRangeEntry = value;
                RecalculateValues();
            }
        }

        /// <summary>
        /// Although the label marks this value as info, a change still triggers a full
        /// recalculation; Math.Max turns 0 or a negative count into 1.
        /// </summary>
        [Parameter]
        [Display(Name = "Trend Candle Ticks (info)", GroupName = "Run Mode", Order = 4)]
        public int TrendCandleTicks
        {
            get => trendCandleTicks;
            set
            {
                var v = Math.Max(1, value);
                if (v != trendCandleTicks)
                {
                    trendCandleTicks = v;
                    RecalculateValues();
                }
            }
        }

        /// <summary>
        /// Same floor of 1 as TrendCandleTicks: Math.Max(1, 0) stores 1 while Math.Max(1, 7) stores
        /// 7.
        /// </summary>
        [Parameter]
        [Display(Name = "Reversal Candle Ticks (info)", GroupName = "Run Mode", Order = 5)]
        public int ReversalCandleTicks
        {
            get => reversalCandleTicks;
            set
            {
                var v = Math.Max(1, value);
                if (v != reversalCandleTicks)
                {
                    reversalCandleTicks = v;
                    RecalculateValues();
                }
            }
        }

        /// <summary>
        /// Floor of 0 rather than 1, so a zero offset is allowed while negative offsets are stored
        /// as 0.
        /// </summary>
        [Parameter]
        [Display(Name = "Predictive Entry Offset Ticks", GroupName = "Run Mode", Order = 6)]
        public int PredictiveEntryOffsetTicks
        {
            get => predictiveEntryOffsetTicks;
            set
            {
                var v = Math.Max(0, value);
                if (v != predictiveEntryOffsetTicks)
                {
                    predictiveEntryOffsetTicks = v;
                    RecalculateValues();
                }
            }
        }

        /// <summary>
        /// Floor of 1: an expiry of 0 or less is stored as 1 bar, so a pending order never gets an
        /// expiry of zero bars.
        /// </summary>
        [Parameter]
        [Display(Name = "Predictive Order Expiry Bars", GroupName = "Run Mode", Order = 7)]
        public int PredictiveOrderExpiryBars
        {
            get => predictiveOrderExpiryBars;
            set
            {
                var v = Math.Max(1, value);
                if (v != predictiveOrderExpiryBars)
                {
                    predictiveOrderExpiryBars = v;
                    RecalculateValues();
                }
            }
        }

        /// <summary>
        /// Each of the three cancel switches is a plain flag: setting the value it already holds
        /// returns early, and any change recomputes.
        /// </summary>
        [Parameter]
        [Display(Name = "Cancel Predictive On Opposite Break", GroupName = "Run Mode", Order = 8)]
        public bool CancelPredictiveOrderOnOppositeBreak
        {
            get => cancelOnOppositeBreak;
            set
            {
                if (cancelOnOppositeBreak == value)
                    return;

                cancelOnOppositeBreak = value;
                RecalculateValues();
            }
        }

        [Parameter]
        [Display(Name = "Cancel Predictive On Session End", GroupName = "Run Mode", Order = 9)]
        public bool CancelPredictiveOrderOnSessionEnd
        {
            get => cancelOnSessionEnd;
            set
            {
                if (cancelOnSessionEnd == value)
                    return;

                cancelOnSessionEnd = value;
                RecalculateValues();
            }
        }

        [Parameter]
        [Display(Name = "Cancel Predictive On Filter Invalid", GroupName = "Run Mode", Order = 10)]
        public bool CancelPredictiveOrderOnFilterInvalid
        {
            get => cancelOnFilterInvalid;
            set
            {
                if (cancelOnFilterInvalid == value)
                    return;

                cancelOnFilterInvalid = value;
                RecalculateValues();
            }
        }

        /// <summary>
        /// Floor of 0; a negative slippage limit is stored as 0.
        /// </summary>
        [Parameter]
        [Display(Name = "Max Predictive Entry Slippage Ticks", GroupName = "Run Mode", Order = 11)]
        public int MaxPredictiveEntrySlippageTicks
        {
            get => maxPredictiveSlippageTicks;
            set
            {
                var v = Math.Max(0, value);
                if (v != maxPredictiveSlippageTicks)
                {
                    maxPredictiveSlippageTicks = v;
                    RecalculateValues();
                }
            }
        }

        /// <summary>
        /// Its Order of 115 is larger than the 12 to 14 used by properties declared further down,
        /// so wherever entries are sorted by Order, this group of five appears after them.
        /// </summary>
        [Parameter]
        [Display(Name = "Predictive Entry Order Type", GroupName = "Run Mode", Order = 115)]
        public PredictiveEntryOrderType PredictiveEntryOrderType
        {
            get => predictiveEntryOrderType;
            set
            {
                if (predictiveEntryOrderType == value)
                    return;

                predictiveEntryOrderType = value;
                RecalculateValues();
            }
        }

        /// <summary>
        /// Returns early on an equal value, like the enum setters; the clamp is a floor of 0, and
        /// only a real change recomputes.
        /// </summary>
        [Parameter]
        [Display(Name = "Predictive Stop Limit Offset Ticks", GroupName = "Run Mode", Order = 116)]
        public int PredictiveStopLimitOffsetTicks
        {
            get => predictiveStopLimitOffsetTicks;
            set
            {
                var v = Math.Max(0, value);
                if (predictiveStopLimitOffsetTicks == v)
                    return;

                predictiveStopLimitOffsetTicks = v;
                RecalculateValues();
            }
        }

        [Parameter]
        [Display(Name = "Predictive Volume/Delta Scope", GroupName = "Run Mode", Order = 117)]
        public PredictiveVolumeDeltaScope PredictiveVolumeDeltaScope
        {
            get => predictiveVolumeDeltaScope;
            set
            {
                if (predictiveVolumeDeltaScope == value)
                    return;

                predictiveVolumeDeltaScope = value;
                RecalculateValues();
            }
        }

        /// <summary>
        /// Floor of 0; a buffer of 0 is kept as 0 and negative input becomes 0.
        /// </summary>
        [Parameter]
        [Display(Name = "Opposite Break Buffer Ticks", GroupName = "Run Mode", Order = 118)]
        public int OppositeBreakBufferTicks
        {
            get => oppositeBreakBufferTicks;
            set
            {
                var v = Math.Max(0, value);
                if (oppositeBreakBufferTicks == v)
                    return;

                oppositeBreakBufferTicks = v;
                RecalculateValues();
            }
        }

        [Parameter]
        [Display(Name = "Post-Fill Validation Exit (C5 FP fail)", GroupName = "Run Mode", Order = 119)]
        public bool PostFillValidationExit
        {
            get => postFillValidationExit;
            set
            {
                if (postFillValidationExit == value)
                    return;

                postFillValidationExit = value;
                RecalculateValues();
            }
        }

        [Parameter]
        [Display(Name = "Predictive Footprint Mode", GroupName = "Run Mode", Order = 12)]
        public PredictiveFootprintMode PredictiveFootprintMode
        {
            get => predictiveFootprintMode;
            set
            {
                if (predictiveFootprintMode == value)
                    return;

                predictiveFootprintMode = value;
                RecalculateValues();
            }
        }

        /// <summary>
        /// Display-only switch: a change calls RedrawIfPossible instead of RecalculateValues, so
        /// bar calculations are not rerun.
        /// </summary>
        [Parameter]
        [Display(Name = "Show Predictive Pending Cards", GroupName = "Run Mode", Order = 13)]
        public bool ShowPredictivePendingCards
        {
            get => showPendingCards;
            set
            {
                if (showPendingCards != value)
                {
                    showPendingCards = value;
                    RedrawIfPossible();
                }
            }
        }

        /// <summary>
        /// Also display-only, so a change redraws without recalculating any bars.
        /// </summary>
        [Parameter]
        [Display(Name = "Show Cancelled Predictive Cards", GroupName = "Run Mode", Order = 14)]
        public bool ShowCancelledPredictiveCards
        {
            get => showCancelledPredictiveCards;
            set
            {
                if (showCancelledPredictiveCards != value)
                {
                    showCancelledPredictiveCards = value;
                    RedrawIfPossible();
                }
            }
        }

        // ── Exit Mode ──────────────────────────────────────────────────────────
        [Parameter]
        [Display(Name = "Exit Mode", GroupName = "Exit Mode", Order = 15)]
        public ExitMode ExitMode { get => exitMode; set { if (value != exitMode) { exitMode = value; RecalculateValues(); } } }

        /// <summary>
        /// Floor of 1, so at least one reversal candle is always required; 0 is stored as 1.
        /// </summary>
        [Parameter]
        [Display(Name = "Reversal Candles Required", GroupName = "Exit Mode", Order = 16)]
        public int ReversalCandlesRequired
        {
            get => reversalCandlesRequired;
            set
            {
                var v = value < 1 ? 1 : value;
                if (v != reversalCandlesRequired) { reversalCandlesRequired = v; RecalculateValues(); }
            }
        }

        /// <summary>
        /// Floor of 1 tick, so a trailing distance of 0 cannot be stored.
        /// </summary>
        [Parameter]
        [Display(Name = "Trailing Stop Ticks", GroupName = "Exit Mode", Order = 17)]
        public int TrailingStopTicks
        {
            get => trailingStopTicks;
            set
            {
                var v = value < 1 ? 1 : value;
                if (v != trailingStopTicks) { trailingStopTicks = v; RecalculateValues(); }
            }
        }

        /// <summary>
        /// Floor of 0; the label says 0 turns the buffer off and 1 skips the entry bar.
        /// </summary>
        [Parameter]
        [Display(Name = "Entry Bar Buffer (0=off, 1=skip entry bar)", GroupName = "Exit Mode", Order = 18)]
        public int EntryBarBuffer
        {
            get => entryBarBuffer;
            set
            {
                var v = value < 0 ? 0 : value;
                if (v != entryBarBuffer) { entryBarBuffer = v; RecalculateValues(); }
            }
        }


        // ── Order Execution ──────────────────────────────────────────────────
        [Parameter]
        [Display(Name = "Lot Size", GroupName = "Order Execution", Order = 20)]
        public int LotSize
        {
            get => lotSize;
            set
            {
                // At least one lot: 0 or negative input becomes 1 before the comparison.
                var v = value < 1 ? 1 : value;
                if (v != lotSize)
                {
                    lotSize = v;
                    RecalculateValues();
                }
            }
        }

        /// <summary>
        /// 0 is kept and, per the label, means no limit; negative input is clamped to 0 and so also
        /// means no limit.
        /// </summary>
        [Parameter]
        [Display(Name = "Max Position Lots (0 = no limit)", GroupName = "Order Execution", Order = 21)]
        public int MaxPositionLots
        {
            get => maxPositionLots;
            set
            {
                var v = value < 0 ? 0 : value;
                if (v != maxPositionLots)
                {
                    maxPositionLots = v;
                    RecalculateValues();
                }
            }
        }

        /// <summary>
        /// The Range attribute declares 0 to 9999, but the setter itself enforces only the lower
        /// bound, so a value above 9999 assigned in code is stored as given.
        /// </summary>
        [Parameter]
        [Display(Name = "Break-Even Ticks (0 = off)", GroupName = "Order Execution", Order = 22)]
        [Range(0, 9999)]
        public int BreakEvenTicks
        {
            get => breakEvenTicks;
            set
            {
                var v = value < 0 ? 0 : value;
                if (v != breakEvenTicks)
                {
                    breakEvenTicks = v;
                    RecalculateValues();
                }
            }
        }

        [Parameter]
        [Display(Name = "Price per tick ($ / tick / contract)", GroupName = "Order Execution", Order = 23)]
        public decimal PricePerTick
        {
            get => pricePerTick;
            // The raw input is compared before clamping, so assigning 0 while 0.01 is stored still
            // counts as a change: it stores 0.01 again and recomputes.
            set { if (value != pricePerTick) { pricePerTick = value <= 0m ? 0.01m : value; RecalculateValues(); } }
        }

        [Parameter]
        [Display(Name = "Auto-detect Tick Value", GroupName = "Order Execution", Order = 24)]
        public bool AutoDetectTickValue
        {
            get => autoDetectTick;
            set
            {
                if (value != autoDetectTick)
                {
                    // ResolveTickValue runs before RecalculateValues so that any tick value it
                    // sets is already in place when the bars are recomputed.
                    autoDetectTick = value;
                    ResolveTickValue();
                    RecalculateValues();
                }
            }
        }

        /// <summary>
        /// The stop and target order types below both recompute on change, like the other execution
        /// settings.
        /// </summary>
        [Parameter]
        [Display(Name = "SL Order Type", GroupName = "Order Execution", Order = 25)]
        public ProtectiveStopOrderType SlOrderType
        {
            get => slOrderType;
            set
            {
                if (value != slOrderType)
                {
                    slOrderType = value;
                    RecalculateValues();
                }
            }
        }

        [Parameter]
        [Display(Name = "TP Order Type", GroupName = "Order Execution", Order = 26)]
        public ProtectiveTargetOrderType TpOrderType
        {
            get => tpOrderType;
            set
            {
                if (value != tpOrderType)
                {
                    tpOrderType = value;
                    RecalculateValues();
                }
            }
        }

        /// <summary>
        /// Floor of 0; negative spacing between entries is stored as 0.
        /// </summary>
        [Parameter]
        [Display(Name = "Min Bars Between Entries", GroupName = "Order Execution", Order = 27)]
        public int MinBarsBetweenEntries
        {
            get => minBarsBetweenEntries;
            set
            {
                var v = value < 0 ? 0 : value;
                if (v != minBarsBetweenEntries)
                {
                    minBarsBetweenEntries = v;
                    RecalculateValues();
                }
            }
        }

        [Parameter]
        [Display(Name = "Live Stats Use Broker Fills Only", GroupName = "Order Execution", Order = 28)]
        public bool LiveStatsUseBrokerFillsOnly
        {
            get => liveStatsBrokerFillsOnly;
            set
            {
                if (value != liveStatsBrokerFillsOnly)
                {
                    liveStatsBrokerFillsOnly = value;
                    RecalculateValues();
                }
            }
        }

        [Parameter]
        [Display(Name = "Same-Bar Fill Policy", GroupName = "Order Execution", Order = 29)]
        public SameBarFillPolicy SameBarFillPolicy
        {
            get => sameBarFillPolicy;
            set
            {
                if (value != sameBarFillPolicy)
                {
                    sameBarFillPolicy = value;
                    RecalculateValues();
                }
            }
        }

        [Parameter]
        [Display(Name = "OCO Mode", GroupName = "Order Execution", Order = 30)]
        public OcoMode OcoMode
        {
            get => ocoMode;
            set
            {
                if (value != ocoMode)
                {
                    ocoMode = value;
                    RecalculateValues();
                }
            }
        }

        [Parameter]
        [Display(Name = "Enable Health Check", GroupName = "Order Execution", Order = 31)]
        public bool EnableHealthCheck
        {
            get => enableHealthCheck;
            set
            {
                if (value != enableHealthCheck)
                {
                    enableHealthCheck = value;
                    RecalculateValues();
                }
            }
        }

        /// <summary>
        /// This interval and the two timeouts after it share a floor of 1 second, so none of them
        /// can be stored as 0.
        /// </summary>
        [Parameter]
        [Display(Name = "Health Check Interval Seconds", GroupName = "Order Execution", Order = 32)]
        public int HealthCheckIntervalSeconds
        {
            get => healthCheckIntervalSeconds;
            set
            {
                var v = value < 1 ? 1 : value;
                if (v != healthCheckIntervalSeconds)
                {
                    healthCheckIntervalSeconds = v;
                    RecalculateValues();
                }
            }
        }

        [Parameter]
        [Display(Name = "Waiting Flat Timeout Seconds", GroupName = "Order Execution", Order = 33)]
        public int WaitingFlatTimeoutSeconds
        {
            get => waitingFlatTimeoutSeconds;
            set
            {
                var v = value < 1 ? 1 : value;
                if (v != waitingFlatTimeoutSeconds)
                {
                    waitingFlatTimeoutSeconds = v;
                    RecalculateValues();
                }
            }
        }

        [Parameter]
        [Display(Name = "Exit Submitted Timeout Seconds", GroupName = "Order Execution", Order = 34)]
        public int ExitSubmittedTimeoutSeconds
        {
            get => exitSubmittedTimeoutSeconds;
            set
            {
                var v = value < 1 ? 1 : value;
                if (v != exitSubmittedTimeoutSeconds)
                {
                    exitSubmittedTimeoutSeconds = v;
                    RecalculateValues();
                }
            }
        }

        /// <summary>
        /// Floor of 0; unlike the timeouts, zero retries is allowed.
        /// </summary>
        [Parameter]
        [Display(Name = "Max Flatten Retries", GroupName = "Order Execution", Order = 35)]
        public int MaxFlattenRetries
        {
            get => maxFlattenRetries;
            set
            {
                var v = value < 0 ? 0 : value;
                if (v != maxFlattenRetries)
                {
                    maxFlattenRetries = v;
                    RecalculateValues();
                }
            }
        }

        [Parameter]
        [Display(Name = "Flatten Unknown Position On Startup", GroupName = "Order Execution", Order = 36)]
        public bool FlattenUnknownPositionOnStartup
        {
            get => flattenUnknownOnStartup;
            set
            {
                if (value != flattenUnknownOnStartup)
                {
                    flattenUnknownOnStartup = value;
                    RecalculateValues();
                }
            }
        }

        // ── Risk Management ────────────────────────────────────────────────────
        [Parameter]
        [Display(Name = "Daily Max Loss ($, 0 = off)", GroupName = "Risk Management", Order = 30)]
        public decimal DailyMaxLoss
        {
            get => dailyMaxLoss;
            set
            {
                // A negative loss limit becomes 0, which the label names as off.
                var v = value < 0m ? 0m : value;
                if (v != dailyMaxLoss)
                {
                    dailyMaxLoss = v;
                    RecalculateValues();
                }
            }
        }

        /// <summary>
        /// Negative capital is stored as 0; as with PricePerTick the raw input is compared, so
        /// assigning -5 while 0 is stored writes 0 again and recomputes.
        /// </summary>
        [Parameter]
        [Display(Name = "Initial Capital ($)", GroupName = "Risk Management", Order = 31)]
        public decimal InitialCapital { get => initialCapital; set { if (value != initialCapital) { initialCapital = value < 0 ? 0 : value; RecalculateValues(); } } }

        /// <summary>
        /// Negative margin is clamped to 0, with the comparison again made on the raw input.
        /// </summary>
        [Parameter]
        [Display(Name = "Margin per contract ($)", GroupName = "Risk Management", Order = 32)]
        public decimal MarginPerContract { get => marginPerContract; set { if (value != marginPerContract) { marginPerContract = value < 0 ? 0 : value; RecalculateValues(); } } }

        /// <summary>
        /// Computed text shown among the parameters. It joins only the values that are positive:
        /// capital 25000, margin 500 and tick value 12.5 give "Capital: $25000  |  Margin: $500  |
        /// Tick$: $12.5". When none are positive it gives "Not detected".
        /// </summary>
        [Parameter]
        [Display(Name = "Auto Capital (read-only info)", GroupName = "Risk Management", Order = 33)]
        public string AutoCapitalInfo
        {
            get
            {
                var info = new List<string>();
                // F0 rounds to whole dollars, so 25000.6 shows as 25001; the tick value below is
                // printed without that rounding.
                if (initialCapital > 0m) info.Add($"Capital: ${initialCapital:F0}");
                if (marginPerContract > 0m) info.Add($"Margin: ${marginPerContract:F0}");
                if (pricePerTick > 0m) info.Add($"Tick$: ${pricePerTick}");
                return info.Count > 0 ? string.Join("  |  ", info) : "Not detected";
            }
            // The empty setter discards every assignment, so restoring saved settings cannot
            // overwrite the computed text.
            set { }
        }

        #endregion

        #region State

        /// <summary>
        /// Hides every output series first, then drops the active trade, the pending state and the
        /// card flag, and empties the card, event, annotation and processed-ID collections; trade
        /// counters and running statistics are not reset here.
        /// </summary>
        private void ResetState()
        {
            SetSeriesHidden(true);

            activeTrade = null;
            strategyState = null;
            isCardActive = false;
            liveCards.Clear();
            completedEvents.Clear();
            cardHistory.Clear();
            annotations.Clear();
            processedOrderIds.Clear();
            processedFillIds.Clear();
        }

        private void SetSeriesHidden(bool hidden)
        {
            // The array is rebuilt on each call from the series fields; only series listed here
            // are hidden or shown.
            var seriesList = new[]
            {
                vwapSeries, vwapUpper1Series, vwapUpper2Series, vwapUpper3Series, vwapLower1Series,
                vwapLower2Series, vwapLower3Series, vwapStdDevSeries, equitySeries,
                longSeries, shortSeries, longSetupSeries, shortSetupSeries,
                longStopSeries, longTargetSeries, shortStopSeries, shortTargetSeries
            };

            foreach (var ds in seriesList)
                ds.IsHidden = hidden;
        }

        /// <summary>
        /// Applies fixed styling: the deep-sky-blue accent goes to the main series, the VWAP line
        /// and the equity series, while gray is used for all six band series. Trade setup, stop and
        /// target lines take their width from tradeLineWidth, and the remaining series use fixed
        /// widths of 1 to 3.
        /// </summary>
        private void ApplySeriesColors()
        {
            var accent = Color.FromArgb(255, 0, 191, 255);

            // The main series is restyled only when DataSeries holds at least one entry and the
            // first is a ValueDataSeries; it receives Color through ToMediaColor and RenderColor
            // directly from the System.Drawing colour.
            if (DataSeries.Count > 0)
            {
                if (DataSeries[0] is ValueDataSeries mainSeries)
                {
                    mainSeries.Color = ToMediaColor(accent);
                    mainSeries.RenderColor = accent;
                }
            }

            ApplySeriesStyle(vwapSeries, accent, 2);

            var gray = Color.FromArgb(255, 128, 128, 128);
            ApplySeriesStyle(vwapUpper1Series, gray, 1);
            ApplySeriesStyle(vwapUpper2Series, gray, 1);
            ApplySeriesStyle(vwapUpper3Series, gray, 1);
            ApplySeriesStyle(vwapLower1Series, gray, 1);
            ApplySeriesStyle(vwapLower2Series, gray, 1);
            ApplySeriesStyle(vwapLower3Series, gray, 1);
            // The standard deviation series is drawn transparent, so its values stay in the series
            // while no visible line is drawn for it.
            ApplySeriesStyle(vwapStdDevSeries, Color.Transparent, 1);
            ApplySeriesStyle(equitySeries, accent, 2);
            ApplySeriesStyle(longSeries, Color.FromArgb(255, 0, 230, 118), 3);
            ApplySeriesStyle(shortSeries, Color.FromArgb(255, 255, 23, 68), 3);
            // Setup lines for both sides share one colour, and stop and target lines use the same
            // red and green for long and short.
            ApplySeriesStyle(longSetupSeries, Color.FromArgb(255, 64, 196, 255), tradeLineWidth);
            ApplySeriesStyle(shortSetupSeries, Color.FromArgb(255, 64, 196, 255), tradeLineWidth);
            ApplySeriesStyle(longStopSeries, Color.FromArgb(255, 255, 82, 82), tradeLineWidth);
            ApplySeriesStyle(longTargetSeries, Color.FromArgb(255, 105, 240, 174), tradeLineWidth);
            ApplySeriesStyle(shortStopSeries, Color.FromArgb(255, 255, 82, 82), tradeLineWidth);
            ApplySeriesStyle(shortTargetSeries, Color.FromArgb(255, 105, 240, 174), tradeLineWidth);
        }

        #endregion

        #region Stats Window

        /// <summary>
        /// Runs ReopenStatsWindow on the WPF application dispatcher, because window objects may
        /// only be touched from the thread that owns them; with no running Application or
        /// dispatcher it does nothing.
        /// </summary>
        private void DispatchChartRefresh()
        {
            var app = System.Windows.Application.Current;
            if (app?.Dispatcher == null)
                return;

            // Dispatcher.Invoke is synchronous, so the caller waits until ReopenStatsWindow has
            // finished on the UI thread.
            app.Dispatcher.Invoke(new Action(ReopenStatsWindow));
        }

        /// <summary>
        /// Same pattern for CloseStatsWindow: skipped without a dispatcher, otherwise it runs on
        /// the UI thread and blocks the caller until done.
        /// </summary>
        private void DispatchPanelRefresh()
        {
            var app = System.Windows.Application.Current;
            if (app?.Dispatcher == null)
                return;

            app.Dispatcher.Invoke(new Action(CloseStatsWindow));
        }

        /// <summary>
        /// Pushes current statistics to an open stats window. Rows, equity curve, duration text and
        /// latest bar are built on the calling thread, and only the final UpdateStats call is
        /// marshalled to the UI thread.
        /// </summary>
        private void UpdateStatsWindow()
        {
            if (statsWindow == null)
                return;

            // Any exception from building or pushing the stats is swallowed by the empty catch, so
            // a failed update never propagates to the caller.
            try
            {
                var prevDisplayMode = statsDisplayMode;
                // When the mode is None it is switched to Compact just for the BuildStatsRows call
                // and written back right after, so the window gets a row set even when the mode is
                // None.
                if (statsDisplayMode == StatsDisplayMode.None)
                {
                    statsDisplayMode = StatsDisplayMode.Compact;
                }

                var snapshot = BuildStatsRows();
                statsDisplayMode = prevDisplayMode;
                var equityPoints = BuildEquityCurve();

                // Bar count for the duration text: CurrentBar 499 gives 500 bars; with CurrentBar
                // at -1 it falls back to seriesIndex + 1, and a result of 0 or less is forced to
                // 1.
                int barCount = CurrentBar >= 0 ? CurrentBar + 1 : seriesIndex + 1;
                if (barCount <= 0)
                    barCount = 1;

                var durationText = FormatApproximateDuration(barCount);
                // The latest bar is the Bar of the last equity point, or 0 when the curve is
                // empty.
                var latestBar = equityPoints.Count > 0
                    ? equityPoints[equityPoints.Count - 1].Bar
                    : 0;

                // All the data above is built before this check, so without a running Application
                // the work is done and then discarded.
                var app = System.Windows.Application.Current;
                if (app?.Dispatcher == null)
                    return;

                // Equity values are converted to a list of doubles on this thread; only the
                // finished list is captured by the dispatcher lambda.
                var equityValueList = equityPoints.Select(point => (double)point.Equity).ToList();

                // Invoke blocks until the window has applied the update, so the next update cannot
                // overlap this one through this path.
                app.Dispatcher.Invoke(() =>
                {
                    // Simulated net USD and initial capital are converted to double and passed
                    // along with the rows, the curve and the duration text.
                    statsWindow.UpdateStats(
                        snapshot,
                        equityValueList,
                        latestBar,
                        durationText,
                        (double)simNetUsd,
                        (double)initialCapital);
                });
            }
            catch (Exception)
            {
            }
        }

        #endregion
    }

}
