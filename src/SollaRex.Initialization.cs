/*
 * Sets up the chart indicator's settings, state and plotted series, and holds helpers for choosing
 * the run mode, placing prices and filtering entry candidates. Display settings call
 * RedrawIfPossible when changed, while the cost settings call RecalculateValues. OnInitialize
 * validates the license before base initialization and stops early when it is invalid.
 * OnRecalculate then resets every statistic, sentinel and collection and clears the barCacheBuilt
 * and chartInfoDumped flags, so RebuildBarCache and DumpChartInfo run again. The filters begin
 * with both directions allowed and can only switch a direction off, in order: volume/delta, then
 * profile, then footprint.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using ATAS.Indicators.Drawing;
using Licensing;
using OFT.Attributes;
using Color = System.Drawing.Color;

namespace ATAS.Indicators
{
    public partial class SollaRex : Indicator
    {
        #region Display Settings
        /// <summary>
        /// Unlike the neighbouring settings, this setter neither clamps the value nor calls
        /// RedrawIfPossible, so any integer, including a negative one, is stored as given.
        /// </summary>
        [Display(Name = "Card Horizontal Offset (px)", GroupName = "Display", Order = 119)]
        [Parameter]
        public int CardHorizontalOffset
        {
            get => cardHorizontalOffset;
            set => cardHorizontalOffset = value;
        }

        [Display(Name = "Trade Card Detail", GroupName = "Display", Order = 120)]
        [Parameter]
        public AnnotationDetailMode TradeCardDetail
        {
            get => annotationDetailMode;
            set
            {
                // An unchanged value returns before RedrawIfPossible, so assigning the same mode
                // again costs no redraw; the same guard pattern repeats in the boolean display
                // setters below.
                if (value == annotationDetailMode)
                    return;
                annotationDetailMode = value;
                RedrawIfPossible();
            }
        }

        [Display(Name = "Show Model vs Fill On Cards", GroupName = "Display", Order = 121)]
        [Parameter]
        public bool ShowModelVsFillOnCards
        {
            get => showModelVsFillOnCards;
            set
            {
                if (value == showModelVsFillOnCards)
                    return;
                showModelVsFillOnCards = value;
                RedrawIfPossible();
            }
        }

        [Display(Name = "Show Ambiguous Marker", GroupName = "Display", Order = 122)]
        [Parameter]
        public bool ShowAmbiguousMarker
        {
            get => showAmbiguousMarker;
            set
            {
                if (value == showAmbiguousMarker)
                    return;
                showAmbiguousMarker = value;
                RedrawIfPossible();
            }
        }

        [Display(Name = "Auto Compact When Crowded", GroupName = "Display", Order = 123)]
        [Parameter]
        public bool AutoCompactWhenCrowded
        {
            get => compactWhenCrowded;
            set
            {
                if (value == compactWhenCrowded)
                    return;
                compactWhenCrowded = value;
                RedrawIfPossible();
            }
        }

        /// <summary>
        /// Setting this threshold is the only display setter here that normalizes its input before
        /// the equality check.
        /// </summary>
        [Display(Name = "Auto Compact Threshold", GroupName = "Display", Order = 124)]
        [Parameter]
        public int AutoCompactThreshold
        {
            get => compactThreshold;
            set
            {
                // Values below 1 are clamped to 1, so 0 or -5 both store 1, and assigning 0 when
                // the stored threshold is already 1 is a no-op.
                var normalized = value < 1 ? 1 : value;
                if (normalized == compactThreshold)
                    return;
                compactThreshold = normalized;
                RedrawIfPossible();
            }
        }
        #endregion

        #region Cost Model Settings

        /// <summary>
        /// Cost settings call RecalculateValues rather than RedrawIfPossible, so values derived
        /// from them are recomputed rather than just repainted.
        /// </summary>
        [Display(Name = "Commission / Contract / Side $", GroupName = "Display", Order = 125)]
        [Parameter]
        public decimal CommissionPerContractPerSideUsd
        {
            get => commissionPerContractPerSideUsd;
            set
            {
                // Negative amounts are clamped to zero before comparing, e.g. -1.5 stores 0; a
                // change that normalizes to the current value returns without recalculating.
                var normalized = value < 0m ? 0m : value;
                if (normalized == commissionPerContractPerSideUsd)
                    return;

                commissionPerContractPerSideUsd = normalized;
                RecalculateValues();
            }
        }

        [Display(Name = "Exchange Fees / Contract / Side $", GroupName = "Display", Order = 126)]
        [Parameter]
        public decimal ExchangeFeesPerContractPerSideUsd
        {
            get => exchangeFeesPerContractPerSideUsd;
            set
            {
                var normalized = value < 0m ? 0m : value;
                if (normalized == exchangeFeesPerContractPerSideUsd)
                    return;

                exchangeFeesPerContractPerSideUsd = normalized;
                RecalculateValues();
            }
        }

        #endregion

        #region Legal

        /// <summary>
        /// Both legal entries are expression-bodied and marked ReadOnly, so they appear in the
        /// settings grid but cannot be edited or assigned.
        /// </summary>
        [Display(Name = "Copyright", GroupName = "Legal", Order = 10000)]
        [ReadOnly(true)]
        [Parameter]
        public string Copyright => "© 2026 Jordan Example. All rights reserved.";

        [Display(Name = "Disclaimer", GroupName = "Legal", Order = 10001)]
        [ReadOnly(true)]
        [Parameter]
        public string Disclaimer => "This indicator is for informational purposes only and does not constitute financial advice. Trading involves substantial risk of loss. Past performance is not indicative of future results. The author assumes no liability for any trading decisions made based on this indicator.";

        #endregion

        /// <summary>
        /// Seeds every setting with its default, creates each collection so later code can Clear
        /// them without null checks, builds and registers the plotted series, and enables custom
        /// drawing; negative one and DateTime.MinValue act as "none yet" markers throughout.
        /// </summary>
        public SollaRex() : base(true)
        {
            // The license result starts as a placeholder with only a message; OnInitialize
            // replaces it with the result of LicenseService.ValidateKey.
            LicenseError = new LicenseResult { Message = "Not initialized" };
            licenseKey = string.Empty;

            labelColor = Color.White;
            labelSize = 10;
            cardHorizontalOffset = 50;
            enableLong = true;
            enableShort = true;
            riskRewardRatio = 2m;
            maxLookaheadBars = 500;

            strategyRunMode = StrategyRunMode.LivePredictive;
            backtestExecutionModel = BacktestExecutionModel.PredictiveStopOrder;

            usePredictiveRangeEntry = true;
            trendCandleTicks = 20;
            reversalCandleTicks = 41;
            predictiveEntryOffsetTicks = 20;
            predictiveOrderExpiryBars = 1;
            cancelOnOppositeBreak = true;
            cancelOnSessionEnd = true;
            cancelOnFilterInvalid = true;
            maxPredictiveSlippageTicks = 2;
            predictiveEntryOrderType = PredictiveEntryOrderType.StopLimit;
            predictiveStopLimitOffsetTicks = 2;
            showPendingCards = true;
            showCancelledPredictiveCards = true;
            // lastEntryBar of -1 means no entry yet; IsOutsideCooldown only enforces entry spacing
            // once it is zero or more.
            lastEntryBar = -1;
            reversalCandlesRequired = 2;
            trailingStopTicks = 8;
            entryBarBuffer = 1;
            lotSize = 1;
            pricePerTick = 12.5m;
            autoDetectTick = true;
            minBarsBetweenEntries = 3;
            liveStatsBrokerFillsOnly = true;
            ocoMode = OcoMode.ClientSide;
            enableHealthCheck = true;
            healthCheckIntervalSeconds = 3;
            waitingFlatTimeoutSeconds = 10;
            exitSubmittedTimeoutSeconds = 10;
            maxFlattenRetries = 3;
            flattenUnknownOnStartup = true;
            session1Enabled = true;
            // Times are kept as text in hour:minute form; session1 runs from 21:30 to 04:00, so
            // its start is later in the day than its end.
            session1Start = "21:30";
            session1End = "04:00";
            session2Start = "09:30";
            session2End = "16:00";
            session3Start = "00:00";
            session3End = "08:00";
            recordedTrades = new List<OrderRecord>();
            kellyLookbackTrades = 30;
            kellyMaxRiskPct = 5m;
            maxMartingaleLots = 4;
            maxMartingaleDebtUsd = 1000m;
            riskNote = string.Empty;
            imbalanceRatioPct = 250m;
            minImbalanceVolume = 10m;
            stackedImbalanceLevels = 2;
            imbalanceLookbackBars = 3;
            absorptionLookbackBars = 3;
            absorptionEdgePct = 25m;
            minAbsorptionVolume = 50m;
            absorptionCloseRejectPct = 20m;
            showFootprintMarkers = true;
            footprintFailOpen = true;
            footprintMarkerLookbackBars = 2000;
            footprintDataOk = true;
            lastFootprintOkBar = -1;
            lastFootprintErrorBar = -1;
            statusMessage = "Not checked";
            signalsByBar = new Dictionary<int, List<BarSignal>>();
            cardHistory = new List<CardEntry>();
            enableFastFootprintRetry = true;
            footprintRetryIntervalMs = 200;
            maxFootprintRetryCount = 10;
            maxDelayedEntryBars = 1;
            footprintRetryRecentBars = 3;
            treatEmptyClusterAsDataNotReady = true;
            drawDelayedFootprintMarkers = true;
            maxDelayedEntryDeviationTicks = 4;
            annotations = new List<AnnotationEntry>();
            processedOrderIds = new HashSet<string>();
            processedFillIds = new HashSet<string>();
            showVwap = true;
            vwapSessionStart = "21:30";
            vwapSessionEnd = "04:00";
            vwapStdLevel1 = 1m;
            vwapStdLevel2 = 2m;
            vwapStdLevel3 = 3m;
            vwapZoneTolerance = 0.1m;
            vwapPlusInnerLong = true;
            vwapPlusInnerShort = true;
            vwapMinusInnerLong = true;
            vwapMinusInnerShort = true;
            vwapPlus12Long = true;
            vwapPlus12Short = true;
            vwapMinus12Long = true;
            vwapMinus12Short = true;
            vwapPlus23Long = true;
            vwapPlus23Short = true;
            vwapMinus23Long = true;
            vwapMinus23Short = true;
            vwapPlusBeyondLong = true;
            vwapPlusBeyondShort = true;
            vwapMinusBeyondLong = true;
            vwapMinusBeyondShort = true;
            // With the delta filters enabled, PassesVolumeDeltaFilter keeps long only when the
            // summed delta is at least 500 and short only when it is at most -500.
            deltaLongMinThreshold = 500m;
            deltaShortMaxThreshold = -500m;
            statsDisplayMode = StatsDisplayMode.Compact;
            lineLength = 5;
            tradeLineWidth = 2;
            showTradeLines = true;
            showTradeLabels = true;
            showHistoricalTradeCards = true;
            showLiveTradeCards = true;
            showOpenTradeCards = true;
            showClosedTradeCards = true;
            maxVisibleTradeCards = 100;
            annotationDetailMode = AnnotationDetailMode.Full;
            showModelVsFillOnCards = true;
            showAmbiguousMarker = true;
            compactWhenCrowded = true;
            compactThreshold = 40;
            commissionPerContractPerSideUsd = 2.5m;
            // activeCardBar of -1 keeps the card-based branch of IsOutsideCooldown from blocking
            // any bar.
            activeCardBar = -1;
            entryLockUntilUtc = DateTime.MinValue;
            stateChangedUtc = DateTime.UtcNow;
            lastHealthCheckTime = DateTime.MinValue;
            // The constructor starts health status as "SIM", whereas OnRecalculate later sets it
            // to "OK".
            healthStatus = "SIM";
            healthAction = string.Empty;
            lastCommandBar = -1;
            suppressedBars = new HashSet<int>();
            deferredBarQueue = new Queue<int>();
            lossRunHistogram = new Dictionary<int, int>();
            doublingTimes = new List<DateTime>();
            doublingBars = new List<int>();
            recentOutcomes = new Queue<bool>();
            dayStartBar = -1;
            vwapPoints = new Dictionary<int, BarCache>();
            // RebuildBarCache resets the segment id to this same int.MinValue before replaying
            // bars.
            vwapSegmentId = int.MinValue;
            liveCards = new List<TradeAnnotation>();
            // A single lock object is created here so every lock taken on syncLock refers to the
            // same instance.
            syncLock = new object();
            completedEvents = new List<TradeAnnotation>();

            // ShowZeroValue is false on every series, so bars whose value stays zero draw nothing
            // instead of a line to zero.
            vwapSeries = new ValueDataSeries("VWAP")
            {
                VisualType = VisualMode.Line,
                ShowZeroValue = false
            };

            vwapUpper1Series = new ValueDataSeries("VWAP +1σ")
            {
                VisualType = VisualMode.Line,
                ShowZeroValue = false
            };

            vwapUpper2Series = new ValueDataSeries("VWAP +2σ")
            {
                VisualType = VisualMode.Line,
                ShowZeroValue = false
            };

            vwapUpper3Series = new ValueDataSeries("VWAP +3σ")
            {
                VisualType = VisualMode.Line,
                ShowZeroValue = false
            };

            vwapLower1Series = new ValueDataSeries("VWAP -1σ")
            {
                VisualType = VisualMode.Line,
                ShowZeroValue = false
            };

            vwapLower2Series = new ValueDataSeries("VWAP -2σ")
            {
                VisualType = VisualMode.Line,
                ShowZeroValue = false
            };

            vwapLower3Series = new ValueDataSeries("VWAP -3σ")
            {
                VisualType = VisualMode.Line,
                ShowZeroValue = false
            };

            // The standard deviation series is registered like the bands but hidden, so it holds
            // values without being drawn.
            vwapStdDevSeries = new ValueDataSeries("VWAP σ")
            {
                VisualType = VisualMode.Line,
                ShowZeroValue = false,
                IsHidden = true
            };

            equitySeries = new ValueDataSeries("Equity ($)")
            {
                VisualType = VisualMode.Line,
                ShowZeroValue = false
            };

            // seriesIndex starts at -1 and OnRecalculate resets it to -1.
            seriesIndex = -1;

            longSeries = new ValueDataSeries("Long")
            {
                VisualType = VisualMode.UpArrow,
                ShowZeroValue = false
            };

            shortSeries = new ValueDataSeries("Short")
            {
                VisualType = VisualMode.DownArrow,
                ShowZeroValue = false
            };

            longSetupSeries = new ValueDataSeries("Long Entry")
            {
                VisualType = VisualMode.Line,
                ShowZeroValue = false
            };

            shortSetupSeries = new ValueDataSeries("Short Entry")
            {
                VisualType = VisualMode.Line,
                ShowZeroValue = false
            };

            longStopSeries = new ValueDataSeries("Long SL")
            {
                VisualType = VisualMode.Line,
                ShowZeroValue = false
            };

            longTargetSeries = new ValueDataSeries("Long TP")
            {
                VisualType = VisualMode.Line,
                ShowZeroValue = false
            };

            shortStopSeries = new ValueDataSeries("Short SL")
            {
                VisualType = VisualMode.Line,
                ShowZeroValue = false
            };

            shortTargetSeries = new ValueDataSeries("Short TP")
            {
                VisualType = VisualMode.Line,
                ShowZeroValue = false
            };

            // The order of these Add calls fixes each series' position in DataSeries, so inserting
            // or reordering one shifts the position of every later series.
            Panel = "Chart";
            DataSeries.Add(vwapSeries);
            DataSeries.Add(vwapUpper1Series);
            DataSeries.Add(vwapUpper2Series);
            DataSeries.Add(vwapUpper3Series);
            DataSeries.Add(vwapLower1Series);
            DataSeries.Add(vwapLower2Series);
            DataSeries.Add(vwapLower3Series);
            DataSeries.Add(vwapStdDevSeries);
            DataSeries.Add(equitySeries);
            DataSeries.Add(longSeries);
            DataSeries.Add(shortSeries);
            DataSeries.Add(longSetupSeries);
            DataSeries.Add(shortSetupSeries);
            DataSeries.Add(longStopSeries);
            DataSeries.Add(longTargetSeries);
            DataSeries.Add(shortStopSeries);
            DataSeries.Add(shortTargetSeries);

            // Only the signal arrows and the entry, stop and target lines are drawn above price;
            // the VWAP bands and equity line keep the default.
            longSeries.DrawAbovePrice = true;
            shortSeries.DrawAbovePrice = true;
            longSetupSeries.DrawAbovePrice = true;
            shortSetupSeries.DrawAbovePrice = true;
            longStopSeries.DrawAbovePrice = true;
            longTargetSeries.DrawAbovePrice = true;
            shortStopSeries.DrawAbovePrice = true;
            shortTargetSeries.DrawAbovePrice = true;

            // Custom drawing is switched on and subscribed for the latest-bar and final layouts,
            // in addition to the standard series rendering.
            EnableCustomDrawing = true;
            SubscribeToDrawingEvents(DrawingLayouts.LatestBar | DrawingLayouts.Final);

            // Colors are applied here and again at the start of OnInitialize.
            ApplySeriesColors();
            DispatchChartRefresh();
        }

        #region Range bar detection

        /// <summary>
        /// Detects whether the chart is a range or renko type and its size, once per recalculation,
        /// since OnRecalculate clears chartInfoDumped. Any exception leaves isRangeChart false and
        /// rangeSize 0 and still sets the flag, so detection is not retried until the next
        /// recalculation.
        /// </summary>
        private void DumpChartInfo()
        {
            if (chartInfoDumped)
                return;
            try
            {
                IChart chart = ChartInfo;
                if (chart == null)
                    return;

                string tfStr = chart.TimeFrame;
                // TimeFrame is already a string, so tfDump is the same text or "(null)"; the later
                // keyword search runs on this value, so a null time frame never matches.
                string tfDump = tfStr != null ? tfStr.ToString() : "(null)";

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendLine("── ChartInfo Dump ──");
                sb.AppendLine($"  TimeFrame.ToString()   = '{tfDump}'");
                sb.AppendLine($"  TimeFrame.GetType()    = '{tfStr?.GetType().FullName ?? "null"}'");

                if (tfStr != null)
                {
                    // Reading each public property by reflection can throw for indexed properties,
                    // which need an index argument; the per-property catch records "[error]" and
                    // moves on, so one bad property does not end the scan.
                    foreach (var prop in tfStr.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                    {
                        try { object val = prop.GetValue(tfStr); sb.AppendLine($"  tf.{prop.Name} = '{val}'"); }
                        catch { sb.AppendLine($"  tf.{prop.Name} = [error]"); }
                    }
                }

                foreach (var prop in chart.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                {
                    // TimeFrame is skipped here because its value and properties were already
                    // written above.
                    if (prop.Name == "TimeFrame") continue;
                    try { object val = prop.GetValue(chart); sb.AppendLine($"  ci.{prop.Name} = '{val}'"); }
                    catch { sb.AppendLine($"  ci.{prop.Name} = [error]"); }
                }

                string tfUpper = tfDump.ToUpperInvariant();
                // The keyword test is a case-insensitive substring check after upper-casing, so
                // "10 Range" and "Renko 4" both set isRangeChart to true.
                isRangeChart = tfUpper.Contains("RANGE") || tfUpper.Contains("RENKO") || tfUpper.Contains("RNG");
                // rangeSize is reset before parsing so a size from an earlier detection cannot
                // survive when the new text holds none.
                rangeSize = 0;

                // The pattern only takes a number that comes before the keyword: "10 RANGE" gives
                // 10, while "RANGE 10" does not match and leaves rangeSize at 0 for the property
                // fallback.
                var numMatch = System.Text.RegularExpressions.Regex.Match(tfUpper, @"(\d+)\s*(RANGE|RENKO|RNG)");
                if (numMatch.Success && int.TryParse(numMatch.Groups[1].Value, out int rangeVal))
                    rangeSize = rangeVal;

                // Second pass over the time frame's properties: any property value containing a
                // keyword also marks a range chart, and while rangeSize is still zero or less, the
                // first integer value whose property name contains Value, Period or Range becomes
                // the size; later matches are ignored.
                if (tfStr != null)
                {
                    foreach (var prop in tfStr.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                    {
                        try
                        {
                            string pVal = prop.GetValue(tfStr)?.ToString() ?? "";
                            string pUpper = pVal.ToUpperInvariant();
                            if (pUpper.Contains("RANGE") || pUpper.Contains("RENKO") || pUpper.Contains("RNG"))
                                isRangeChart = true;

                            if (rangeSize <= 0)
                            {
                                if (prop.Name.Contains("Value", StringComparison.OrdinalIgnoreCase)
                                    || prop.Name.Contains("Period", StringComparison.OrdinalIgnoreCase)
                                    || prop.Name.Contains("Range", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (int.TryParse(pVal, out int pNum))
                                        rangeSize = pNum;
                                }
                            }
                        }
                        catch { }
                    }
                }

                // The flag is set only after the whole scan finishes; the catch below sets it too,
                // so both paths end detection for this recalculation.
                chartInfoDumped = true;
            }
            catch (Exception)
            {
                isRangeChart = false;
                rangeSize = 0;
                chartInfoDumped = true;
            }
        }

        #endregion

        /// <summary>
        /// True once barIndex is beyond the grace window after the active trade's entry bar. With
        /// EntryBar 100 and entryBarBuffer 1, bar 100 is inside and bar 101 is past; with a buffer
        /// of 3, bars up to 102 are inside. With no active trade it is always false.
        /// </summary>
        private bool IsPastEntryGrace(int barIndex)
        {
            if (activeTrade == null)
                return false;
            return barIndex > activeTrade.EntryBar + (entryBarBuffer - 1);
        }

        /// <summary>
        /// Blocking currently depends only on the entry grace window.
        /// </summary>
        private bool IsEntryBlocked(int barIndex)
        {
            return IsPastEntryGrace(barIndex);
        }

        /// <summary>
        /// Runs the license check before base initialization; an invalid key resets state,
        /// refreshes the panel and returns, so base.OnInitialize, session setup, tick resolution
        /// and mode overrides are all skipped.
        /// </summary>
        protected override void OnInitialize()
        {
            ApplySeriesColors();

            // The validation message is logged whether the key is valid or not.
            LicenseError = LicenseService.ValidateKey(LicenseKey);
            TouchUtcClock("[License] " + LicenseError.Message);
            // The expiry warning is logged only for a valid license with seven or fewer days left.
            if (LicenseError.IsValid && LicenseError.DaysLeft <= 7)
            {
                TouchUtcClock($"[License] ⚠️ License expires in {LicenseError.DaysLeft} day(s) - please renew soon!");
            }

            if (!LicenseError.IsValid)
            {
                ResetState();
                DispatchPanelRefresh();
                return;
            }

            base.OnInitialize();
            // Setup, stop and target lines are switched to a dashed style here, after base
            // initialization.
            foreach (ValueDataSeries series in new[] { longSetupSeries, shortSetupSeries, longStopSeries, shortStopSeries, longTargetSeries, shortTargetSeries })
            {
                series.LineDashStyle = LineDashStyle.Dash;
            }
            ResetSessions();
            UpdateBandVisibility();
            UpdatePanelVisibility();
            // Tick value is resolved only when auto detection is on, and before mode overrides and
            // logging run.
            if (autoDetectTick)
                ResolveTickValue();
            // Overrides are written into the stored settings first so the forced log line that
            // follows reflects the configured mode.
            ApplyModeOverrides();
            LogModeSelection(true);
            DispatchChartRefresh();
        }

        /// <summary>
        /// Build an order tag.
        /// Format: 3+4 | &lt;session&gt; | &lt;symbol&gt; | &lt;oco&gt; | &lt;direction&gt; | Q&lt;qty&gt;
        /// </summary>
        private string BuildOrderTag(string symbol, TradeDirection direction, int quantity)
        {
            // Builds a pipe-separated tag from activeTradeId, the symbol, lastCommand, the
            // direction and the quantity, using fixed fallback texts when activeTradeId or
            // lastCommand is null. The quantity is raised to at least 1, so quantity 0 yields "Q1"
            // and 3 yields "Q3".
            string instrument = activeTradeId ?? "3+4-UNKNOWN";
            string oco = lastCommand ?? "OCO-NA";
            return $"3+4|{instrument}|{symbol}|{oco}|{direction}|Q{Math.Max(1, quantity)}";
        }

        /// <summary>
        /// Move the signal lifecycle to a new state and keep the tracked annotation in sync.
        /// </summary>
        private void SetTradeState(HaltReason newState, string reason = "")
        {
            // Assigning the current state again returns at once, so the timestamp, the log line
            // and the annotation sync all happen only on a real change.
            if (haltReason == newState)
                return;

            haltReason = newState;
            stateChangedUtc = DateTime.UtcNow;
            TouchUtcClock($"STATE | {newState} | {reason}");
            // The annotation is synced after the new state is stored, because SyncAnnotationStatus
            // reads haltReason.
            SyncAnnotationStatus();
        }

        /// <summary>
        /// Keep the currently tracked trade annotation aligned with the live state.
        /// </summary>
        private void SyncAnnotationStatus()
        {
            // Without an active trade there is nothing to sync, and this also covers OnRecalculate
            // clearing activeTrade before it sets the Idle state.
            if (activeTrade == null)
                return;

            var annotation = FindActiveTrade();
            if (annotation == null)
                return;

            // CorrectingProtection, Closing and Closed all map to AnnotationStatus.Closing, and
            // Failed maps to Error; any other state, including Idle, leaves the annotation's
            // current status unchanged.
            annotation.Status = haltReason switch
            {
                HaltReason.Signal => AnnotationStatus.Signal,
                HaltReason.EntrySubmitted => AnnotationStatus.EntrySubmitted,
                HaltReason.EntryFilled => AnnotationStatus.EntryFilled,
                HaltReason.Protected => AnnotationStatus.Protected,
                HaltReason.Open => AnnotationStatus.Open,
                HaltReason.CorrectingProtection => AnnotationStatus.Closing,
                HaltReason.Closing => AnnotationStatus.Closing,
                HaltReason.Closed => AnnotationStatus.Closing,
                HaltReason.Cancelled => AnnotationStatus.Cancelled,
                HaltReason.Failed => AnnotationStatus.Error,
                _ => annotation.Status
            };
        }

        /// <summary>
        /// Returns the annotation that belongs to the active trade, or null. An open annotation
        /// matched by activeTradeId wins; otherwise completedEvents is searched for an open entry
        /// with the same EntryBar.
        /// </summary>
        private TradeAnnotation FindActiveTrade()
        {
            if (activeTrade == null)
                return null;

            if (!string.IsNullOrWhiteSpace(activeTradeId))
            {
                var byLock = FindAnnotationByTradeId(activeTradeId);
                // A closed annotation found by id is not returned; the search falls through to the
                // EntryBar scan.
                if (byLock != null && !byLock.IsClosed)
                    return byLock;
            }

            // Scanning from the end means that when several open annotations share an EntryBar,
            // the most recently added one is returned.
            for (int i = completedEvents.Count - 1; i >= 0; i--)
            {
                var item = completedEvents[i];
                if (item.EntryBar != activeTrade.EntryBar)
                    continue;
                if (item.IsClosed)
                    continue;
                return item;
            }

            return null;
        }

        /// <summary>
        /// Classifies the current stop so an exit can be labelled. An activated trailing stop wins;
        /// otherwise BreakEven is returned only when break-even was applied and the stop lies
        /// within half a tick of entry. With tick 0.25, halfTick is 0.125: a stop of 5000.125
        /// against entry 5000 counts as break-even, while 5000.25 is reported as StopLoss.
        /// </summary>
        private ExitReason GetStopPhase()
        {
            if (activeTrade == null)
                return ExitReason.StopLoss;

            if (activeTrade.TrailingActivated)
                return ExitReason.TrailingStop;

            if (!activeTrade.BreakEvenApplied)
                return ExitReason.StopLoss;

            var tick = GetTickSize();
            // A tick size of zero or less falls back to 0.0001 as the tolerance, so the comparison
            // still works.
            var halfTick = tick > 0 ? tick / 2m : 0.0001m;
            if (Math.Abs(activeTrade.StopLoss - activeTrade.EntryPrice) <= halfTick)
                return ExitReason.BreakEven;

            return ExitReason.StopLoss;
        }

        /// <summary>
        /// Without an active license, state is reset and base recalculation is skipped. Otherwise
        /// base.OnRecalculate runs first, then every trade, health, statistic and collection field
        /// is returned to its starting value so the bars are processed from a clean slate.
        /// </summary>
        protected override void OnRecalculate()
        {
            if (!IsLicenseActive)
            {
                ResetState();
                return;
            }

            base.OnRecalculate();

            // activeTrade is cleared before SetTradeState so the Idle transition cannot touch an
            // annotation from the previous run; SyncAnnotationStatus returns at once without an
            // active trade.
            activeTrade = null;
            lastCardTitle = null;
            lastCardBody = null;
            isCardActive = false;
            activeCardBar = -1;
            SetTradeState(HaltReason.Idle, "recalculate");
            activeTradeId = null;
            entryLockUntilUtc = DateTime.MinValue;
            // The timestamp is set here as well because SetTradeState skips it when the state was
            // already Idle.
            stateChangedUtc = DateTime.UtcNow;
            lastHealthCheckTime = DateTime.MinValue;
            healthStatus = "OK";
            healthAction = string.Empty;
            reconnectCount = 0;
            lastCommand = null;
            lastCommandBar = -1;
            suppressedBars.Clear();
            deferredBarQueue.Clear();
            // Clearing this flag makes DumpChartInfo detect the chart type again.
            chartInfoDumped = false;
            tradeCount = winCount = lossCount = breakEvenCount = timeoutCount = 0;
            netTicks = sumWinTicks = sumLossTicks = 0L;
            simNetUsd = 0m;
            seriesIndex = -1;
            fillNetUsd = 0m;
            slippageUsd = 0m;
            feesUsd = 0m;
            modelTicksSum = 0L;
            modelTradeCount = 0;
            fillPnlSum = 0m;
            fillTradeCount = 0;
            exAmbiguousTicksSum = 0L;
            exAmbiguousTradeCount = 0;
            ambiguousTicksSum = 0L;
            ambiguousTradeCount = 0;
            sumMfeTicks = 0L;
            sumMaeTicks = 0L;
            sumGivebackTicks = 0L;
            excursionTradeCount = 0;
            maxWinStreak = maxLossStreak = 0;
            winRun = lossRun = 0;
            totalLots = 0L;
            peakLots = 0;
            ambiguousBarCount = 0;
            martingaleDebt = 0m;
            maxDrawdownPct = 0m;
            // Drawdown bases and the loss-run histogram are cleared together so a new run's
            // drawdown is not measured against the previous run's equity.
            drawdownBaseEquity = drawdownRunLoss = 0m;
            endedLossRun = 0;
            lossRunHistogram.Clear();
            drawdownRunCount = 0;
            doublingCount = 0;
            doublingTimes.Clear();
            doublingBars.Clear();
            recentOutcomes.Clear();
            recentWins = 0;
            kellyFraction = 0m;
            kellyContracts = 0;
            dayStartBar = -1;
            dailyLoss = 0m;
            isHalted = false;
            isExpectancyValid = false;
            liveCards.Clear();
            completedEvents.Clear();
            eventCounter = 0;
            // Clearing this flag makes the next RebuildBarCache call replay the VWAP bands from
            // the first bar.
            barCacheBuilt = false;
            isTradeLogDirty = false;
            longWins = 0;
            longLosses = 0;
            shortWins = 0;
            shortLosses = 0;
            longWinTicks = longLossTicks = 0L;
            shortWinTicks = shortLossTicks = 0L;
            riskNote = string.Empty;
            footprintDataOk = true;
            footprintErrorCount = 0;
            lastFootprintOkBar = -1;
            lastFootprintErrorBar = -1;
            statusMessage = "Not checked";
            signalsByBar.Clear();
            cardHistory.Clear();
            annotations.Clear();
            processedOrderIds.Clear();
            processedFillIds.Clear();
            strategyState = null;
            lastEntryBar = -1;
            // Resetting modeLogged lets LogModeSelection write its line again in the new run
            // without being forced.
            modeLogged = false;
        }

        private void RebuildBarCache()
        {
            // The cache is rebuilt once per recalculation, because OnRecalculate clears
            // barCacheBuilt.
            if (barCacheBuilt)
                return;

            // The point map and segment id are reset before the replay so every point is rebuilt
            // from the first bar.
            vwapPoints.Clear();
            vwapSegmentId = int.MinValue;

            // Bars are replayed in ascending order from 0 up to, but not including, CurrentBar.
            for (int i = 0; i < CurrentBar; i++)
                UpdateVwapBands(i);

            barCacheBuilt = true;
        }

        /// <summary>
        /// When live ordering is disabled, the mode is always reported as Backtest whatever
        /// strategyRunMode is set to.
        /// </summary>
        private StrategyRunMode GetRunMode()
        {
            if (!IsLiveOrderingEnabled())
                return StrategyRunMode.Backtest;
            return strategyRunMode;
        }

        /// <summary>
        /// Predictive entry needs the setting on and then either the LivePredictive mode or
        /// Backtest with the PredictiveStopOrder model; LiveStrict never uses it.
        /// </summary>
        private bool IsPredictiveEntryEnabled()
        {
            if (!usePredictiveRangeEntry)
                return false;

            var mode = GetRunMode();
            if (mode == StrategyRunMode.LivePredictive)
                return true;
            if (mode == StrategyRunMode.Backtest && backtestExecutionModel == BacktestExecutionModel.PredictiveStopOrder)
                return true;
            return false;
        }

        /// <summary>
        /// LiveStrict always enters on close and LivePredictive never does; in Backtest the choice
        /// follows the execution model, so PredictiveStopOrder and CloseEntry are never active
        /// together there.
        /// </summary>
        private bool UsesCloseEntry()
        {
            var mode = GetRunMode();
            if (mode == StrategyRunMode.LiveStrict)
                return true;
            if (mode == StrategyRunMode.LivePredictive)
                return false;
            return backtestExecutionModel == BacktestExecutionModel.CloseEntry;
        }

        /// <summary>
        /// Both live modes force delayed footprint entry off; only other modes, such as Backtest,
        /// use the stored setting.
        /// </summary>
        private bool EffectiveAllowDelayedFootprintEntry
        {
            get
            {
                return GetRunMode() switch
                {
                    StrategyRunMode.LiveStrict => false,
                    StrategyRunMode.LivePredictive => false,
                    _ => allowDelayedFootprintEntry
                };
            }
        }

        private int EffectiveMaxDelayedEntryBars
        {
            get
            {
                return GetRunMode() switch
                {
                    StrategyRunMode.LiveStrict => 0,
                    StrategyRunMode.LivePredictive => 0,
                    _ => maxDelayedEntryBars
                };
            }
        }

        private int EffectiveMaxDelayedEntryDeviationTicks
        {
            get
            {
                return GetRunMode() switch
                {
                    StrategyRunMode.LiveStrict => 0,
                    StrategyRunMode.LivePredictive => 0,
                    _ => maxDelayedEntryDeviationTicks
                };
            }
        }

        /// <summary>
        /// Only LiveStrict zeroes the retry count; LivePredictive keeps the stored count, although
        /// EffectiveEnableFastFootprintRetry below turns fast retries off in both live modes.
        /// </summary>
        private int EffectiveMaxFootprintRetryCount
        {
            get
            {
                if (GetRunMode() == StrategyRunMode.LiveStrict)
                    return 0;
                return maxFootprintRetryCount;
            }
        }

        private bool EffectiveEnableFastFootprintRetry
        {
            get
            {
                return GetRunMode() switch
                {
                    StrategyRunMode.LiveStrict => false,
                    StrategyRunMode.LivePredictive => false,
                    _ => enableFastFootprintRetry
                };
            }
        }

        /// <summary>
        /// A delayed market entry is allowed only when the effective mode permits delayed entry and
        /// entries are taken on close, which means Backtest with the CloseEntry model.
        /// </summary>
        private bool AllowsDelayedFootprintMarketEntry => EffectiveAllowDelayedFootprintEntry
                                                         && UsesCloseEntry();

        /// <summary>
        /// Overrides are chosen from the configured strategyRunMode, not from GetRunMode, and are
        /// written into the stored fields, so switching to another mode later does not restore the
        /// earlier values.
        /// </summary>
        private void ApplyModeOverrides()
        {
            if (strategyRunMode == StrategyRunMode.LiveStrict)
            {
                allowDelayedFootprintEntry = false;
                maxDelayedEntryBars = 0;
                maxDelayedEntryDeviationTicks = 0;
                maxFootprintRetryCount = 0;
            }
            else if (strategyRunMode == StrategyRunMode.LivePredictive)
            {
                allowDelayedFootprintEntry = false;
            }
        }

        /// <summary>
        /// Writes the mode line once per recalculation unless forced; the backtest model is shown
        /// only when the effective mode is Backtest, otherwise "n/a".
        /// </summary>
        private void LogModeSelection(bool force = false)
        {
            if (modeLogged && !force)
                return;

            modeLogged = true;
            var mode = GetRunMode();
            var backtestModel = mode == StrategyRunMode.Backtest
                ? backtestExecutionModel.ToString()
                : "n/a";
            WriteLogLine(
                $"Mode selected: {mode} | BacktestModel={backtestModel} | FootprintMode={predictiveFootprintMode}");
        }

        /// <summary>
        /// Combines the signal bar and direction into a fixed-format tag, e.g. bar 120 and Long
        /// give "PRED-C4-120-Long".
        /// </summary>
        private static string BuildPredictiveTag(int signalBar, TradeDirection direction)
        {
            return $"PRED-C4-{signalBar}-{direction}";
        }

        /// <summary>
        /// Shifts a price by predictiveEntryOffsetTicks ticks: with tick 0.25 and 20 ticks the
        /// offset is 5, so 5000 becomes 5005 for Long and 4995 for any other direction.
        /// </summary>
        private decimal GetAtrTarget(TradeDirection direction, decimal price)
        {
            var tick = GetTickSize();
            var offset = predictiveEntryOffsetTicks * tick;
            if (direction != TradeDirection.Long)
                return price - offset;

            return price + offset;
        }

        /// <summary>
        /// Any direction other than Long takes the short branch: price 100, reference 102 and
        /// multiple 2 give 100 - 2 * 2 = 96.
        /// </summary>
        private decimal GetReflectedPrice(TradeDirection direction, decimal price, decimal reference)
        {
            if (direction != TradeDirection.Long)
                return price - (reference - price) * riskRewardRatio;

            // Projects the move from reference to price forward by the riskRewardRatio multiple. For
            // example, price 100, reference 98 and multiple 2 give 104 for a long.
            return price + (price - reference) * riskRewardRatio;
        }

        /// <summary>
        /// Adds a buffer in the trade's direction, using predictiveStopLimitOffsetTicks when it is
        /// positive and maxPredictiveSlippageTicks otherwise, with negatives clamped to zero. With
        /// tick 0.25 and an offset of 2, a long at 5005 gives 5005.5 and a short gives 5004.5.
        /// </summary>
        private decimal GetAtrStop(TradeDirection direction, decimal price)
        {
            var tick = GetTickSize();
            var bufferTicks = predictiveStopLimitOffsetTicks > 0 ? predictiveStopLimitOffsetTicks : maxPredictiveSlippageTicks;
            var bufferPrice = Math.Max(0, bufferTicks) * tick;
            if (direction != TradeDirection.Long)
                return price - bufferPrice;

            return price + bufferPrice;
        }

        /// <summary>
        /// All four comparisons are strict, so a candle whose close equals its open fails the
        /// pattern.
        /// </summary>
        private bool IsThreeBearsThenBull(
            IndicatorCandle c1,
            IndicatorCandle c2,
            IndicatorCandle c3,
            IndicatorCandle c4)
        {
            return c1.Close < c1.Open &&
                   c2.Close < c2.Open &&
                   c3.Close < c3.Open &&
                   c4.Close > c4.Open;
        }

        private bool IsThreeBullsThenBear(
            IndicatorCandle c1,
            IndicatorCandle c2,
            IndicatorCandle c3,
            IndicatorCandle c4)
        {
            return c1.Close > c1.Open &&
                   c2.Close > c2.Open &&
                   c3.Close > c3.Open &&
                   c4.Close < c4.Open;
        }

        /// <summary>
        /// Only c5's body direction and its close beyond c4's open are tested; c4's own body and
        /// range are not checked.
        /// </summary>
        private bool IsBullishEngulfing(IndicatorCandle c4, IndicatorCandle c5)
        {
            return c5.Close > c5.Open &&
                   c5.Close > c4.Open;
        }

        private bool IsBearishEngulfing(IndicatorCandle c4, IndicatorCandle c5)
        {
            return c5.Close < c5.Open &&
                   c5.Close < c4.Open;
        }

        /// <summary>
        /// Treats barIndex as the fifth candle and needs four earlier bars, so indexes below 4
        /// return false. A long match needs three down candles, two up candles and c5 closing above
        /// c1's open; a short match is the mirror. Either match returns true, so callers do not
        /// learn which direction fired.
        /// </summary>
        private bool IsFiveBarReversal(int barIndex)
        {
            if (barIndex < 4)
                return false;
            var c1 = GetCandle(barIndex - 4);
            var c2 = GetCandle(barIndex - 3);
            var c3 = GetCandle(barIndex - 2);
            var c4 = GetCandle(barIndex - 1);
            var c5 = GetCandle(barIndex);
            bool isLong = c1.Close < c1.Open && c2.Close < c2.Open && c3.Close < c3.Open &&
                          c4.Close > c4.Open && c5.Close > c5.Open && c5.Close > c1.Open;
            bool isShort = c1.Close > c1.Open && c2.Close > c2.Open && c3.Close > c3.Open &&
                           c4.Close < c4.Open && c5.Close < c5.Open && c5.Close < c1.Open;
            return isLong | isShort;
        }

        /// <summary>
        /// Spacing is inclusive: with lastEntryBar 100 and minBarsBetweenEntries 3, bars 101 to 103
        /// are blocked and 104 is allowed. lastEntryBar applies in every mode; live ordering also
        /// checks lastCommandBar, otherwise activeCardBar is checked.
        /// </summary>
        private bool IsOutsideCooldown(int barIndex)
        {
            if (lastEntryBar >= 0 &&
                barIndex - lastEntryBar <= minBarsBetweenEntries)
                return false;
            if (IsLiveOrderingEnabled())
            {
                if (lastCommandBar >= 0 &&
                    barIndex - lastCommandBar <= minBarsBetweenEntries)
                    return false;
            }
            else if (activeCardBar >= 0 &&
                     barIndex - activeCardBar <= minBarsBetweenEntries)
                return false;

            return true;
        }

        /// <summary>
        /// barIndex is the fourth candle, since the partial fifth is read at barIndex + 1. Both
        /// flags start true, the volume and delta checks run unless that filter is disabled for
        /// predictive use, and the result is true while at least one direction survives. With the
        /// delta filters on and a sum of 300 against 500 and -500, both directions fail and the
        /// method returns false at once.
        /// </summary>
        private bool PassesVolumeDeltaFilter(
            int barIndex,
            IndicatorCandle c1,
            IndicatorCandle c2,
            IndicatorCandle c3,
            IndicatorCandle c4,
            out bool longBarsPass,
            out bool shortBarsPass)
        {
            longBarsPass = true;
            shortBarsPass = true;
            if (predictiveVolumeDeltaScope != PredictiveVolumeDeltaScope.DisabledInPredictive)
            {
                var volSum = c1.Volume + c2.Volume + c3.Volume + c4.Volume;
                var deltaSum = c1.Delta + c2.Delta + c3.Delta + c4.Delta;
                // The partial fifth candle is added only when that bar exists, so on the newest
                // bar the sums cover four candles.
                if (predictiveVolumeDeltaScope == PredictiveVolumeDeltaScope.C1ToC4PlusPartialC5 && IsBarValid(barIndex + 1))
                {
                    var partial = GetCandle(barIndex + 1);
                    volSum += partial.Volume;
                    deltaSum += partial.Delta;
                }
                // A low total rejects both directions together, and a total equal to the minimum
                // also fails; a minimum of zero or less turns this check off.
                if (enableVolumeFilter && minTotalVolume > 0 && volSum <= minTotalVolume)
                    return false;
                if (enableDeltaLongFilter && deltaSum < deltaLongMinThreshold)
                    longBarsPass = false;
                if (enableDeltaShortFilter && deltaSum > deltaShortMaxThreshold)
                    shortBarsPass = false;
            }
            // When both directions have already failed, the profile and footprint steps are
            // skipped.
            if (longBarsPass == false && shortBarsPass == false)
                return false;
            ApplyProfileFilter(barIndex, ref longBarsPass, ref shortBarsPass);
            ApplyFootprintMode(barIndex, c1, c2, c3, c4, ref longBarsPass, ref shortBarsPass);
            return longBarsPass || shortBarsPass;
        }

        /// <summary>
        /// Narrows the direction flags using footprint data according to predictiveFootprintMode;
        /// it only ever clears flags and does nothing when the footprint filter is Off.
        /// </summary>
        private void ApplyFootprintMode(
            int barIndex,
            IndicatorCandle c1,
            IndicatorCandle c2,
            IndicatorCandle c3,
            IndicatorCandle c4,
            ref bool longBarsPass,
            ref bool shortBarsPass)
        {
            if (footprintFilterMode == FootprintFilterMode.Off)
                return;

            switch (predictiveFootprintMode)
            {
                case PredictiveFootprintMode.DisableFootprintForPredictiveEntry:
                    WriteLogLine($"Footprint mode used: {PredictiveFootprintMode.DisableFootprintForPredictiveEntry} (skipped)");
                    return;
                case PredictiveFootprintMode.UseC1ToC4Only:
                case PredictiveFootprintMode.UseC1ToC4AndValidateAfterFill:
                    ApplyImbalanceFilter(barIndex, c1, c2, c3, c4, ref longBarsPass, ref shortBarsPass);
                    WriteLogLine($"Footprint mode used: {predictiveFootprintMode} | C4bar={barIndex}");
                    return;
                // Without live ordering this mode falls back to the imbalance filter on the four
                // candles. With live ordering, each direction is checked on c4 and is blocked when
                // its status is DataNotReady or Fail; any other status leaves the flag as it was.
                case PredictiveFootprintMode.RequireRealtimeReadyOnly:
                    if (!IsLiveOrderingEnabled())
                    {
                        ApplyImbalanceFilter(barIndex, c1, c2, c3, c4, ref longBarsPass, ref shortBarsPass);
                        return;
                    }
                    var realtimeLong = CheckFootprintFilter(barIndex, TradeDirection.Long, c4);
                    var realtimeShort = CheckFootprintFilter(barIndex, TradeDirection.Short, c4);
                    if (realtimeLong.Status == FootprintCheckStatus.DataNotReady)
                        longBarsPass = false;
                    else if (realtimeLong.Status == FootprintCheckStatus.Fail)
                        longBarsPass = false;
                    if (realtimeShort.Status == FootprintCheckStatus.DataNotReady)
                        shortBarsPass = false;
                    else if (realtimeShort.Status == FootprintCheckStatus.Fail)
                        shortBarsPass = false;
                    WriteLogLine($"Footprint mode used: RequireRealtimeReadyOnly | L={realtimeLong.Status} S={realtimeShort.Status}");
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// Looks at the four bars ending at barIndex (c1 at barIndex - 3) and clears a direction's
        /// flag when the selected footprint condition is not met. If c1 or c4 is out of range, the
        /// flags are left unchanged.
        /// </summary>
        private void ApplyImbalanceFilter(
            int barIndex,
            IndicatorCandle c1,
            IndicatorCandle c2,
            IndicatorCandle c3,
            IndicatorCandle c4,
            ref bool longBarsPass,
            ref bool shortBarsPass)
        {
            if (footprintFilterMode == FootprintFilterMode.Off)
                return;
            var c1Bar = barIndex - 3;
            var c2Bar = barIndex - 2;
            var c3Bar = barIndex - 1;
            if (!IsBarValid(c1Bar) || !IsBarValid(barIndex))
                return;
            // When none of the four bars has footprint levels, fail-open leaves both flags as they
            // are, while fail-closed blocks both directions.
            if (GetFootprintLevels(c1Bar).Count == 0 && GetFootprintLevels(c2Bar).Count == 0 &&
                GetFootprintLevels(c3Bar).Count == 0 && GetFootprintLevels(barIndex).Count == 0)
            {
                if (!footprintFailOpen)
                {
                    longBarsPass = false;
                    shortBarsPass = false;
                }
                return;
            }
            string detail;
            bool longAbs = TryFindLowAbsorption(c1Bar, c2Bar, c3Bar, barIndex, barIndex, out detail);
            bool shortAbs = TryFindHighAbsorption(c1Bar, c2Bar, c3Bar, barIndex, barIndex, out detail);
            int runLength;
            bool longImb = TryFindBullishImbalance(c1Bar, c2Bar, c3Bar, barIndex, barIndex, out detail, out runLength);
            bool shortImb = TryFindBearishImbalance(c1Bar, c2Bar, c3Bar, barIndex, barIndex, out detail, out runLength);
            // A positive c4 delta counts as bullish and a negative one as bearish; zero counts as
            // neither. These are used only in the ImbalanceOrAbsorption mode.
            bool hasBullStack = c4.Delta > 0;
            bool hasBearStack = c4.Delta < 0;
            // Both requirements start true, so a filter mode not handled by the switch leaves the
            // flags unchanged.
            bool requireLongImbalance = true;
            bool requireShortImbalance = true;
            switch (footprintFilterMode)
            {
                case FootprintFilterMode.ImbalanceOnly:
                    requireLongImbalance = longImb;
                    requireShortImbalance = shortImb;
                    break;
                case FootprintFilterMode.AbsorptionOnly:
                    requireLongImbalance = longAbs;
                    requireShortImbalance = shortAbs;
                    break;
                case FootprintFilterMode.ImbalanceOrAbsorption:
                    requireLongImbalance = longImb || longAbs || hasBullStack;
                    requireShortImbalance = shortImb || shortAbs || hasBearStack;
                    break;
                case FootprintFilterMode.ImbalanceAndAbsorption:
                    requireLongImbalance = longImb && longAbs;
                    requireShortImbalance = shortImb && shortAbs;
                    break;
            }
            if (!requireLongImbalance)
                longBarsPass = false;
            if (!requireShortImbalance)
                shortBarsPass = false;
        }
    }
}
