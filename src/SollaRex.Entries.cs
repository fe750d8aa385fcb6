/*
 * Turns per-bar candle data into simulated trades for the indicator. OnCalculate runs once per
 * bar: it resets caches on bar 0, draws markers, closes positions at session boundaries and
 * manages any open virtual trade. It then advances the single predictive pending held in
 * strategyState and finally looks for new setups. A predictive setup stores a virtual stop order;
 * ManagePredictivePending either fills it through FillPredictivePending and OpenVirtualPosition or
 * drops it through CancelPredictivePending. Shared state ties the steps together: at most one
 * pending (strategyState), at most one open trade (activeTrade), the processedOrderIds and
 * processedFillIds de-duplication sets, the liveCards annotation list and eventCounter for trade
 * numbering.
 */
namespace ATAS.Indicators
{
    #region Using Declarations

    using System;
    using System.Collections.Generic;
    using System.Linq;

    #endregion
    public partial class SollaRex : Indicator
    {
        #region Footprint validation (ATAS API)

        /// <summary>
        /// Footprint filtering covers four bars, bar-3 through bar. If the mode is Off, the result
        /// passes at once. Otherwise any invalid bar or failed footprint check stops with
        /// DataNotReady, and the reason names the bar, for example "Bar7:..." when checking bar 10.
        /// When all four are usable, ApplyImbalanceFilter clears the long and/or short flag. Only
        /// the flag for the requested direction decides Pass or Fail. The caller's candle stands in
        /// for bar itself.
        /// </summary>
        private FootprintCheckResult CheckFootprintFilter(int bar, TradeDirection direction, IndicatorCandle candle)
        {
            var result = new FootprintCheckResult { BarIndex = bar, Direction = direction };
            if (footprintFilterMode == FootprintFilterMode.Off)
            {
                result.Status = FootprintCheckStatus.Pass;
                result.Reason = "FilterOff";
                return result;
            }
            // When bar is below 3, firstBar is negative, and the validity check must reject it
            // before any candle is read.
            int firstBar = bar - 3;
            if (!IsBarValid(firstBar) || !IsBarValid(bar))
            {
                result.Status = FootprintCheckStatus.DataNotReady;
                result.Reason = "InvalidBars";
                return result;
            }
            for (int b = firstBar; b <= bar; b++)
            {
                if (!ValidateFootprintBar(b, out string reason))
                {
                    result.Status = FootprintCheckStatus.DataNotReady;
                    result.Reason = $"Bar{b}:{reason}";
                    return result;
                }
            }
            bool longOk = true;
            bool shortOk = true;
            // Both flags start true, so the imbalance filter can only veto a direction and never
            // enable one.
            ApplyImbalanceFilter(bar, GetCandle(firstBar), GetCandle(bar - 2), GetCandle(bar - 1), candle, ref longOk, ref shortOk);
            bool passed = direction == TradeDirection.Buy ? longOk : shortOk;
            result.Status = passed ? FootprintCheckStatus.Pass : FootprintCheckStatus.Fail;
            result.Reason = passed ? "Pass" : "ConditionsNotMet";
            return result;
        }

        /// <summary>
        /// Looks at the latest four candles for a reversal pattern. It runs only when no pending
        /// exists and at least three earlier bars are present. The volume/delta filter is checked
        /// first and may block either side. Long is tested before short and returns on success, so
        /// a bar that matches both patterns produces only a long setup.
        /// </summary>
        private void DetectPredictiveSetup(int bar)
        {
            if (!IsLicenseActive) return;
            if (!IsPredictiveEntryEnabled() || strategyState != null) return;
            if (bar < 3) return;

            var c3 = GetCandle(bar - 3);
            var c4 = GetCandle(bar - 2);
            var c5 = GetCandle(bar - 1);
            var c6 = GetCandle(bar);
            if (!PassesVolumeDeltaFilter(bar, c3, c4, c5, c6, out bool longOk, out bool shortOk))
            {
                WriteLogLine($"Filters fail at C4 bar={bar}");
                return;
            }

            // Each side needs its Enable switch, the filter flag for that side and the candle
            // pattern; a single false value skips it.
            if (EnableLong && longOk && IsThreeBearsThenBull(c3, c4, c5, c6))
            {
                WriteLogLine("Predictive setup detected | LONG");
                WriteLogLine("C1-C3 trend confirmed (bearish)");
                WriteLogLine("C4 reversal confirmed (bullish)");
                TryCreatePredictiveSetup(bar, TradeDirection.Buy, c6);
                return;
            }
            if (EnableShort && shortOk && IsThreeBullsThenBear(c3, c4, c5, c6))
            {
                WriteLogLine("Predictive setup detected | SHORT");
                WriteLogLine("C1-C3 trend confirmed (bullish)");
                WriteLogLine("C4 reversal confirmed (bearish)");
                TryCreatePredictiveSetup(bar, TradeDirection.Sell, c6);
            }
        }

        /// <summary>
        /// Turns a detected setup into a virtual pending stop order. The tag in processedOrderIds
        /// stops a second setup from being created for the same bar and direction. The setup is
        /// also refused inside the entry cooldown or while a position is open. The entry comes from
        /// GetAtrTarget on C4's close. The stop sits at C4's low for a buy and at its high for a
        /// sell, and GetReflectedPrice mirrors it into the target.
        /// </summary>
        private void TryCreatePredictiveSetup(int bar, TradeDirection direction, IndicatorCandle c4)
        {
            if (!IsLicenseActive) return;
            var fp = BuildPredictiveTag(bar, direction);
            if (processedOrderIds.Contains(fp)) return;
            if (!IsOutsideCooldown(bar))
            {
                WriteLogLine($"Predictive skipped: MinBarBetweenEntries | bar={bar}");
                return;
            }
            if (HasOpenPosition()) return;

            decimal predicted = GetAtrTarget(direction, c4.Close);
            decimal sl = direction == TradeDirection.Buy ? c4.Low : c4.High;
            decimal tp = GetReflectedPrice(direction, predicted, sl);

            WriteLogLine($"Filters pass | dir={direction} C4={c4.Close:F2}");
            WriteLogLine($"Predictive entry price calculated: {predicted:F2} (offset {predictiveEntryOffsetTicks}t)");

            decimal tick = GetTickSize();
            // Distances are measured from the predicted entry, not from C4's close. The sign flips
            // for sells so that both values are positive when the prices are on the correct sides.
            int slTicks = direction == TradeDirection.Buy ? RoundToTicks(predicted - sl, tick) : RoundToTicks(sl - predicted, tick);
            int tpTicks = direction == TradeDirection.Buy ? RoundToTicks(tp - predicted, tick) : RoundToTicks(predicted - tp, tick);
            if (slTicks <= 0 || tpTicks <= 0) return;
            // A limit of zero turns that bound off. For example, with minStopTicks 4 and
            // maxStopTicks 20, a 3-tick or 25-tick stop is refused, while a 10-tick stop passes.
            if ((minStopTicks > 0 && slTicks < minStopTicks) || (maxStopTicks > 0 && slTicks > maxStopTicks)) return;

            int lots = ResolvePositionSize(slTicks, tpTicks);
            if (lots <= 0) return;

            // The arrow sits 40% of C4's range away from the candle. A 5.00-point range gives
            // 2.00, drawn below the low for a buy and above the high for a sell.
            decimal arrowOffset = (c4.High - c4.Low) * 0.4m;
            // ExpiryBar is setup bar plus predictiveOrderExpiryBars. With bar 100 and 3 bars, it
            // is 103, and the pending can still trigger on bar 103. The historical TradeId uses
            // eventCounter + 1, which matches the TradeNo that AddPredictiveAnnotation assigns
            // when it increments the counter.
            var candidate = new PredictivePending
            {
                Id = fp,
                Direction = direction,
                SetupBarIndex = bar,
                ExpectedTriggerBarIndex = bar + 1,
                ExpiryBar = bar + predictiveOrderExpiryBars,
                ExpiryBars = predictiveOrderExpiryBars,
                C4High = c4.High,
                C4Low = c4.Low,
                C4Close = c4.Close,
                PredictedEntryPrice = predicted,
                StopLossPrice = sl,
                TakeProfitPrice = tp,
                ArrowOffset = arrowOffset,
                PlannedLots = lots,
                Status = PredictivePendingStatus.Pending,
                TradeId = IsLiveOrderingEnabled()
                    ? $"3+4-PRED-{DateTime.UtcNow:yyyyMMddHHmmssfff}-B{bar}"
                    : $"HIST-PRED-{bar}-{direction}-{eventCounter + 1}"
            };

            // The pending is stored and its tag is recorded before drawing. From this point,
            // DetectPredictiveSetup and OnCalculate see a pending and stop looking for new setups.
            strategyState = candidate;
            processedOrderIds.Add(fp);

            if (direction == TradeDirection.Buy)
                longSeries[bar] = c4.Low - arrowOffset;
            else
                shortSeries[bar] = c4.High + arrowOffset;
            ProcessSignalBar(bar, direction, false);
            AddPredictiveAnnotation(candidate);
            WriteLogLine($"Virtual predictive pending | fill watch from bar {bar + 1}");
            RedrawIfPossible();
        }

        /// <summary>
        /// Adds a card for the pending order, but only when showPendingCards is on. Otherwise
        /// candidate.Annotation stays null, and the cancel and fill paths skip their card updates.
        /// Tick distances use the same direction rules as the setup. The card is marked
        /// EntrySubmitted and IsPredictivePending so it shows as an unfilled virtual stop.
        /// </summary>
        private void AddPredictiveAnnotation(PredictivePending candidate)
        {
            if (!showPendingCards) return;
            decimal tick = GetTickSize();
            int slTicks = candidate.Direction == TradeDirection.Buy
                ? RoundToTicks(candidate.PredictedEntry - candidate.StopLoss, tick)
                : RoundToTicks(candidate.StopLoss - candidate.PredictedEntry, tick);
            int tpTicks = candidate.Direction == TradeDirection.Buy
                ? RoundToTicks(candidate.TakeProfit - candidate.PredictedEntry, tick)
                : RoundToTicks(candidate.PredictedEntry - candidate.TakeProfit, tick);

            string side = candidate.Direction == TradeDirection.Buy ? "Buy Stop" : "Sell Stop";
            // ++eventCounter runs here, so the card's TradeNo equals the number already placed in
            // a historical TradeId.
            var ann = new TradeAnnotation
            {
                TradeId = candidate.TradeId,
                TradeNo = ++eventCounter,
                Source = AnnotationSource.Historical,
                Status = AnnotationStatus.EntrySubmitted,
                EntryBar = candidate.SetupBar,
                EntryTime = GetCandle(candidate.SetupBar).Time,
                Direction = candidate.Direction,
                EntryPrice = candidate.PredictedEntry,
                StopLoss = candidate.StopLoss,
                TakeProfit = candidate.TakeProfit,
                Lots = candidate.PlannedLots,
                StopLossTicks = slTicks,
                TakeProfitTicks = tpTicks,
                SumWinTicksAtEntry = sumWinTicks,
                SumLossTicksAtEntry = sumLossTicks,
                RunModeUsed = StrategyRunMode.LivePredictive,
                CardLabel = "MODEL",
                PredictedEntryPrice = candidate.PredictedEntryPrice,
                C4ReferencePrice = candidate.C4Close,
                EntryOrderType = $"Virtual {side}",
                ExpiryBar = candidate.ExpiryBar,
                IsPredictivePending = true
            };
            candidate.Annotation = ann;
            liveCards.Add(ann);
            RedrawIfPossible();
        }

        /// <summary>
        /// Ends the current pending without a fill. It does nothing if none exists. An Expired
        /// reason maps to the Expired status and every other reason maps to Cancelled. The card is
        /// closed and flagged as cancelled, and it is removed from liveCards unless
        /// ShowCancelledPredictiveCards is set. The method clears strategyState, isCardActive and
        /// activeTradeId, so callers test strategyState for null afterwards to learn whether a
        /// cancel happened.
        /// </summary>
        private void CancelPredictivePending(PredictiveCancelReason reason, string detail)
        {
            if (strategyState == null) return;
            var p = strategyState;
            WriteLogLine($"Virtual pending cancelled: {reason} | {detail}");
            TouchUtcClock($"PRED_CANCELLED | {p.TradeId} | {reason} | {detail}");
            p.Status = reason == PredictiveCancelReason.Expired ? PredictivePendingStatus.Expired : PredictivePendingStatus.Cancelled;
            p.CancelReason = reason;
            p.CancelReasonText = detail;
            if (p.Annotation != null)
            {
                p.Annotation.Status = AnnotationStatus.Cancelled;
                p.Annotation.CancelReason = reason;
                p.Annotation.CancelReasonText = detail;
                p.Annotation.IsPredictivePending = false;
                p.Annotation.IsClosed = true;
                if (!ShowCancelledPredictiveCards)
                {
                    liveCards.Remove(p.Annotation);
                }
            }
            strategyState = null;
            isCardActive = false;
            SetTradeState(HaltReason.None, "virtual predictive cancelled");
            activeTradeId = null;
            RedrawIfPossible();
        }

        /// <summary>
        /// Moves the pending forward by one bar. In the live branch it only applies session, expiry
        /// and structure-break checks. In the backtest branch it simulates the stop order against
        /// the bar's high and low. The setup bar itself is skipped, so the earliest fill is the
        /// next bar. Each cancel path returns at once, and a triggered order is filled at a price
        /// derived from the bar's open, the predicted entry and the limit price.
        /// </summary>
        private void ManagePredictivePending(int bar)
        {
            if (!IsLicenseActive) return;
            if (strategyState == null) return;
            var p = strategyState;
            if (IsLiveOrderingEnabled())
            {
                CheckPendingSessionAndExpiry(bar, p);
                if (strategyState == null) return;
                CheckPendingStructureBreak(bar, p);
                return;
            }
            if (bar <= p.SetupBar) return;
            CheckPendingSessionAndExpiry(bar, p);
            if (strategyState == null) return;
            var c5 = GetCandleSafe(bar);
            if (c5 == null) return;
            decimal tick = GetTickSize();
            // Opposite break for a buy: the bar's low reaches C4's low minus the buffer. With C4
            // low 99.00 and a buffer of 2 ticks of 0.25, any low at or below 98.50 counts.
            decimal breakBuffer = oppositeBreakBufferTicks * tick;
            bool opposite = false;
            if (cancelOnOppositeBreak)
            {
                if (p.Direction == TradeDirection.Buy)
                    opposite = c5.Low <= p.C4Low - breakBuffer;
                else
                    opposite = c5.High >= p.C4High + breakBuffer;
            }
            bool breachedEntry;
            bool breachedLimit;
            decimal fill;
            if (p.Direction == TradeDirection.Buy)
            {
                // A buy stop triggers when the high reaches the predicted entry. Its limit sits
                // predictiveStopLimitOffsetTicks above it. With entry 100.00, an offset of 2 and a
                // tick of 0.25, the limit is 100.50, and the bar's low must be at or below it for
                // a stop-limit to fill.
                breachedEntry = c5.High >= p.PredictedEntry;
                fill = p.PredictedEntry + predictiveStopLimitOffsetTicks * tick;
                breachedLimit = c5.Low <= fill;
            }
            else
            {
                breachedEntry = c5.Low <= p.PredictedEntry;
                fill = p.PredictedEntry - predictiveStopLimitOffsetTicks * tick;
                breachedLimit = c5.High >= fill;
            }
            bool isLimit = predictiveEntryOrderType == PredictiveEntryOrderType.StopLimit;
            bool canTrigger = isLimit ? breachedEntry && breachedLimit : breachedEntry;
            // When a break and a trigger happen on the same bar, both the Conservative and the
            // IgnoreAmbiguous policies cancel. Any other policy value falls through and the order
            // fills.
            if (opposite)
            {
                if (!canTrigger)
                {
                    CancelPredictivePending(PredictiveCancelReason.OppositeBreak, "backtest structure break");
                    return;
                }
                if (sameBarFillPolicy == SameBarFillPolicy.Conservative)
                {
                    CancelPredictivePending(PredictiveCancelReason.OppositeBreak, "backtest break+trigger same bar (Conservative)");
                    return;
                }
                if (sameBarFillPolicy == SameBarFillPolicy.IgnoreAmbiguous)
                {
                    CancelPredictivePending(PredictiveCancelReason.OppositeBreak, "backtest break+trigger same bar (IgnoreAmbiguous)");
                    return;
                }
            }
            // A stop-limit whose entry was crossed but whose limit was never reachable is
            // cancelled as slippage. Otherwise an untriggered order is cancelled as expired from
            // its ExpiryBar onward.
            if (!canTrigger)
            {
                if (isLimit && breachedEntry && !breachedLimit)
                    CancelPredictivePending(PredictiveCancelReason.SlippageExceeded, $"backtest StopLimit not fillable @ bar {bar}");
                else if (bar >= p.ExpiryBar)
                    CancelPredictivePending(PredictiveCancelReason.Expired, "backtest expiry");
                return;
            }
            // If the bar gapped past the entry, the fill uses the open instead of the predicted
            // price. A stop-limit is then capped at its limit. For example, a buy with entry
            // 100.00, open 100.75 and limit 100.50 fills at 100.50; as a plain stop it would fill
            // at 100.75.
            decimal execOpen = c5.Open;
            decimal backtestFillRef = p.PredictedEntry;
            if (p.Direction == TradeDirection.Buy && execOpen > p.PredictedEntry)
                backtestFillRef = execOpen;
            else if (p.Direction == TradeDirection.Sell && execOpen < p.PredictedEntry)
                backtestFillRef = execOpen;
            if (isLimit)
                backtestFillRef = p.Direction == TradeDirection.Buy
                    ? Math.Min(backtestFillRef, fill)
                    : Math.Max(backtestFillRef, fill);
            FillPredictivePending(bar, p, backtestFillRef, false);
        }

        /// <summary>
        /// The checks run in a fixed order: session end, then the daily halt, then expiry. The
        /// first one that matches cancels the pending and returns, so a pending that is outside the
        /// session and also expired is recorded as SessionEnd.
        /// </summary>
        private void CheckPendingSessionAndExpiry(int bar, PredictivePending p)
        {
            var c5 = GetCandle(bar);
            // A pending is still tried on its expiry bar and expires only past it. The second
            // condition means a pending is never expired on its own setup bar.
            bool expiredInWindow = bar > p.ExpiryBar && bar > p.SetupBar;
            if (cancelOnSessionEnd && !IsInTradingSession(c5.Time))
            {
                CancelPredictivePending(PredictiveCancelReason.SessionEnd, "session end");
                return;
            }
            if (isHalted)
            {
                CancelPredictivePending(PredictiveCancelReason.RiskLimit, "daily limit");
                return;
            }
            if (expiredInWindow)
            {
                CancelPredictivePending(PredictiveCancelReason.Expired, $"bar>{p.ExpiryBar}");
                return;
            }
        }

        /// <summary>
        /// Applies only when the opposite-break option is on and a live order has been submitted.
        /// It uses the same buffered C4 extreme as the backtest branch, with a buy broken by the
        /// low and a sell broken by the high.
        /// </summary>
        private void CheckPendingStructureBreak(int bar, PredictivePending p)
        {
            if (!cancelOnOppositeBreak || !p.LiveOrderSubmitted)
                return;
            var candle = GetCandle(bar);
            decimal tick = GetTickSize();
            decimal breakBuffer = oppositeBreakBufferTicks * tick;
            bool broken = p.Direction == TradeDirection.Buy
                ? candle.Low <= p.C4Low - breakBuffer
                : candle.High >= p.C4High + breakBuffer;
            if (broken)
                CancelPredictivePending(PredictiveCancelReason.OppositeBreak, "structure break");
        }

        /// <summary>
        /// Follows the same order as the live branch: the structure check runs only if the session
        /// and expiry check left the pending in place.
        /// </summary>
        private void ProcessPendingBar(int bar, PredictivePending p)
        {
            CheckPendingSessionAndExpiry(bar, p);
            if (strategyState == null) return;
            CheckPendingStructureBreak(bar, p);
        }

        /// <summary>
        /// Converts a triggered pending into a position. Slippage is the tick distance between the
        /// fill and the predicted entry, and it is 0 when the tick size is not positive. The target
        /// is recomputed from the real fill and the original stop, and that value is frozen onto
        /// the pending and its card. After strategyState is cleared, the method either returns,
        /// when skipC5FootprintValidation is true, or opens the virtual position and evaluates
        /// exits on the same bar.
        /// </summary>
        private void FillPredictivePending(int bar, PredictivePending p, decimal fillPrice, bool skipC5FootprintValidation)
        {
            if (!IsLicenseActive) return;
            decimal tick = GetTickSize();
            int slippage = tick > 0 ? RoundToTicks(Math.Abs(fillPrice - p.PredictedEntry), tick) : 0;
            // Too much slippage normally cancels the pending. The only exception is a StopMarket
            // order with the skip flag set, where the excess is just logged and the fill goes
            // ahead.
            if (maxPredictiveSlippageTicks > 0 && slippage > maxPredictiveSlippageTicks)
            {
                if (skipC5FootprintValidation && predictiveEntryOrderType == PredictiveEntryOrderType.StopMarket)
                    WriteLogLine($"Slippage {slippage}t exceeds max (StopMarket — post-fill only)");
                else
                {
                    CancelPredictivePending(PredictiveCancelReason.SlippageExceeded, $"slippage {slippage}t");
                    return;
                }
            }
            decimal frozenTp = GetReflectedPrice(p.Direction, fillPrice, p.StopLoss);
            p.TakeProfit = frozenTp;
            WriteLogLine($"Virtual predictive trigger @ {fillPrice:F2} | predicted {p.PredictedEntry:F2} | slip {slippage}t");
            // Annotation — filled state
            if (p.Annotation != null)
            {
                p.Annotation.Status = AnnotationStatus.EntryFilled;
                p.Annotation.IsPredictivePending = false;
                p.Annotation.ActualFillPrice = fillPrice;
                p.Annotation.PredictedEntryPrice = p.PredictedEntry;
                p.Annotation.SlippageTicks = slippage;
                p.Annotation.FillTimeUtc = DateTime.UtcNow;
                p.Annotation.EntryPrice = fillPrice;
                p.Annotation.EntryBar = bar;
                p.Annotation.TakeProfit = frozenTp;
                p.Annotation.TakeProfitTicks = p.Direction == TradeDirection.Buy
                    ? RoundToTicks(frozenTp - fillPrice, tick)
                    : RoundToTicks(fillPrice - frozenTp, tick);
            }
            // The pending is marked Filled and strategyState is cleared before any position is
            // opened. This lets a new setup be detected once the position closes.
            p.Status = PredictivePendingStatus.Filled;
            activeCardBar = bar;
            lastEntryBar = bar;
            strategyState = null;
            if (skipC5FootprintValidation) return;
            OpenVirtualPosition(bar, p.Direction, fillPrice, p.StopLoss, frozenTp, p.PredictedEntry);
            // Exits are evaluated on the fill bar itself, so a stop or target reached within that
            // same bar can be handled immediately.
            ProcessBarExitsWithPolicy(bar);
            if (predictiveFootprintMode == PredictiveFootprintMode.UseC1ToC4AndValidateAfterFill)
                ValidatePostFillFootprint(bar, p);
        }

        /// <summary>
        /// Runs the footprint check on the fill bar after the entry has been taken. The result is
        /// stored on the pending and its card. If the pending has no card, the card is looked up by
        /// TradeId instead. The check changes nothing about the trade unless postFillValidationExit
        /// is on, the check failed and a trade is open. In that case the trade is closed at the
        /// bar's close as a Forced exit.
        /// </summary>
        private void ValidatePostFillFootprint(int bar, PredictivePending p)
        {
            var c5 = GetCandleSafe(bar);
            if (c5 == null) return;
            var vr = EvaluateFootprintCheck(bar, p.Direction, c5);
            var passed = vr.Status == FootprintCheckStatus.Pass;
            p.PostFillC5FootprintOk = passed;
            WriteLogLine($"Post-fill C5 footprint validate: {vr.Status} ({vr.Reason}) — note only, no entry/PnL change");
            if (p.Annotation != null)
                p.Annotation.PostFillC5FootprintOk = passed;
            else
            {
                var card = FindAnnotationByTradeId(p.TradeId);
                if (card != null)
                    card.PostFillC5FootprintOk = passed;
            }
            if (!passed && postFillValidationExit && activeTrade != null)
            {
                WriteLogLine("PostFillValidationExit enabled — requesting exit (C5 FP fail)");
                ExitVirtualWithReason(bar, GetCandle(bar).Close, ExitReason.Forced, "C5 FP Validation Fail");
            }
        }

        /// <summary>
        /// Searches completedEvents first and liveCards second, newest entries first in each. A
        /// completed card therefore takes precedence over a live card with the same id. It returns
        /// null when neither list has a match.
        /// </summary>
        private TradeAnnotation FindAnnotationByTradeId(string tradeId)
        {
            for (int i = completedEvents.Count - 1; i >= 0; i--)
                if (completedEvents[i].TradeId == tradeId)
                    return completedEvents[i];
            for (int i = liveCards.Count - 1; i >= 0; i--)
                if (liveCards[i].TradeId == tradeId)
                    return liveCards[i];
            return null;
        }

        /// <summary>
        /// Draws a delayed footprint marker on the bar after a predictive setup, without creating
        /// an entry. It works only in LivePredictive mode with both marker options on, and only on
        /// bars that have closed. For each direction that has a recorded tag on the previous bar,
        /// the footprint is checked on this bar. A DataNotReady result leaves the key unmarked so
        /// the check is retried on a later call.
        /// </summary>
        private void ProcessDelayedFootprintEntries(int bar)
        {
            if (!IsLicenseActive) return;
            if (GetRunMode() != StrategyRunMode.LivePredictive) return;
            if (!drawDelayedFootprintMarkers || !showFootprintMarkers) return;
            if (bar < 4) return;
            if (bar >= CurrentBar) return;
            int setupBar = bar - 1;
            if (setupBar < 3) return;

            foreach (var setupDir in new[] { TradeDirection.Buy, TradeDirection.Sell })
            {
                var fp = BuildPredictiveTag(setupBar, setupDir);
                if (!processedOrderIds.Contains(fp)) continue;
                var setupKey = BuildSignalKey(bar, setupDir);
                // The "DELAY-" key in processedFillIds limits each bar and direction to one
                // delayed marker, even though OnCalculate revisits the bar.
                if (processedFillIds.Contains("DELAY-" + setupKey)) continue;
                var c5 = GetCandleSafe(bar);
                if (c5 == null) continue;

                var result = EvaluateFootprintCheck(bar, setupDir, c5);
                if (result.Status == FootprintCheckStatus.DataNotReady)
                {
                    SetStatusMessage($"FP delay wait B{bar}");
                    continue;
                }
                ProcessSignalBar(bar, setupDir, true);
                processedFillIds.Add("DELAY-" + setupKey);
                WriteLogLine($"Delayed marker drawn but no delayed entry | C5 bar={bar} dir={setupDir}");
                // If the active trade entered on this very bar, its post-fill footprint flag is
                // set from this check as well.
                if (predictiveFootprintMode == PredictiveFootprintMode.UseC1ToC4AndValidateAfterFill)
                {
                    var pendingCard = FindActiveTrade();
                    if (pendingCard != null && pendingCard.EntryBar == bar && !pendingCard.IsClosed)
                        pendingCard.PostFillC5FootprintOk = result.Status == FootprintCheckStatus.Pass;
                }
            }
        }

        /// <summary>
        /// Detects the five-candle close-entry pattern over bar-4 through bar. The method has no
        /// bounds check of its own; OnCalculate returns for bars below 4 before calling it. A long
        /// needs three bearish candles, then two bullish ones, and a final close above the first
        /// candle's open. Entry is at the final close and the stop is at the fourth candle's low.
        /// The short side mirrors this.
        /// </summary>
        private void DetectBarPatternEntry(int bar)
        {
            if (!IsLicenseActive) return;
            if (!UsesCloseEntry()) return;
            var c3 = GetCandle(bar - 4);
            var c4 = GetCandle(bar - 3);
            var c5 = GetCandle(bar - 2);
            var c6 = GetCandle(bar - 1);
            var c7 = GetCandle(bar);

            if (!EvaluateDeltaFilters(bar, c3, c4, c5, c6, c7, out bool buyReady, out bool sellReady)) return;

            if (EnableLong && buyReady &&
                c3.Close < c3.Open && c4.Close < c4.Open && c5.Close < c5.Open && c6.Close > c6.Open && c7.Close > c7.Open &&
                c7.Close > c3.Open)
            {
                if (HasOpenPosition()) return;
                decimal price = c7.Close;
                decimal sl = c6.Low;
                // The target is the stop distance times riskRewardRatio, used as a multiplier. For
                // example, an entry of 100, a stop of 98 and a multiplier of 2 give a target of
                // 104.
                decimal tp = price + (price - sl) * riskRewardRatio;
                decimal buf = (c7.High - c7.Low) * 0.4m;
                TryQueueFootprintSignal(bar, TradeDirection.Buy, price, sl, tp, c7, buf);
                return;
            }
            if (EnableShort && sellReady &&
                c3.Close > c3.Open && c4.Close > c4.Open && c5.Close > c5.Open && c6.Close < c6.Open && c7.Close < c7.Open &&
                c7.Close < c3.Open)
            {
                if (HasOpenPosition()) return;
                decimal price = c7.Close;
                decimal sl = c6.High;
                // For the short side, entry 100, stop 102 and a multiplier of 2 give a target of
                // 96.
                decimal tp = price - (sl - price) * riskRewardRatio;
                // The marker buffer is 40% of the last candle's range, the same rule used for
                // predictive arrows.
                decimal buf = (c7.High - c7.Low) * 0.4m;
                TryQueueFootprintSignal(bar, TradeDirection.Sell, price, sl, tp, c7, buf);
            }
        }

        private void WriteLogLine(string message)
        {
        }

        /// <summary>
        /// Per-bar driver. The try/finally block makes sure the equity series and stats are updated
        /// even when the body returns early. Bookkeeping and marker drawing run on every bar. Trade
        /// logic starts at bar 4. While entries are blocked, an open trade is only managed.
        /// Otherwise a timeout may close it, the pending is advanced, and new setups are looked for
        /// only when no trade, halt or active card stands in the way.
        /// </summary>
        protected override void OnCalculate(int bar, decimal value)
        {
            if (!IsLicenseActive) return;
            try
            {
                // Bar 0 marks a full recalculation. The signal, card-history and annotation
                // caches, both de-duplication sets and the footprint health counters are reset
                // here. liveCards is not cleared here.
                if (bar == 0)
                {
                    signalsByBar.Clear(); cardHistory.Clear(); annotations.Clear();
                    processedOrderIds.Clear(); processedFillIds.Clear();
                    footprintErrorCount = 0;
                    lastFootprintOkBar = -1;
                    lastFootprintErrorBar = -1;
                    footprintDataOk = true;
                    statusMessage = "Not checked";
                }
                if (showFootprintMarkers && IsBarValid(bar) && IsWithinRetention(bar))
                    DrawBarMarkers(bar);
                if (bar == CurrentBar)
                    PruneOutOfRetentionMarkers();
                if (AllowsDelayedFootprintMarketEntry && EffectiveEnableFastFootprintRetry && (annotations.Count > 0 || IsLiveOrderingEnabled()))
                    RetryPendingEntries();
                if (GetRunMode() == StrategyRunMode.LivePredictive)
                {
                    ProcessDelayedFootprintEntries(bar);
                }
                if (!chartInfoDumped)
                    DumpChartInfo();
                RebuildBarCache();
                LogModeSelection(false);
                UpdateVwapBands(bar);
                ResetDailyState(bar);
                CheckDailyLossUnrealized(bar);

                // Trade logic needs four earlier bars because DetectBarPatternEntry reads bar-4.
                // The bookkeeping above still runs for the first bars.
                if (bar < 4) return;
                ProcessVirtualSessionBoundary(bar);
                if (activeTrade != null && IsEntryBlocked(bar))
                {
                    UpdateExcursionTicks(bar);
                    // Break-even is skipped in the trailing exit modes, where the trailing stop
                    // moves the stop instead.
                    if (!(exitMode == ExitMode.TrailingStop || exitMode == ExitMode.CandleAndTrail))
                        ApplyBreakEven(bar);
                    ProcessBarExitsWithPolicy(bar);
                    return;
                }
                // The timeout closes the trade at its own entry price. For example, with an entry
                // on bar 50 and maxLookaheadBars 20, the exit happens on bar 71.
                if (activeTrade != null && maxLookaheadBars > 0 && bar - activeTrade.EntryBar > maxLookaheadBars)
                {
                    ExitVirtualWithReason(bar, activeTrade.EntryPrice, ExitReason.Forced, "Timeout");
                    return;
                }

                if (strategyState != null)
                    ManagePredictivePending(bar);
                if (activeTrade != null) return;
                if (isHalted) return;
                bool liveOrderSubmitted = strategyState != null && strategyState.LiveOrderSubmitted;
                // An active card blocks new setups unless its pending already has a live order
                // submitted.
                if (isCardActive && !liveOrderSubmitted) return;

                // The bar still forming is never used for entries; only closed bars can produce
                // setups.
                if (bar >= CurrentBar) return;

                var candle = GetCandle(bar);
                if (!IsInTradingSession(candle.Time)) return;
                if (maxPositionLots > 0 && GetOpenLots() >= maxPositionLots) return;

                // No predictive setup is looked for on a bar that IsFiveBarReversal reports. The
                // close-entry pattern is checked separately and is not affected by that test.
                if (IsPredictiveEntryEnabled() && strategyState == null && !IsFiveBarReversal(bar) && bar >= 3) DetectPredictiveSetup(bar);
                if (UsesCloseEntry())
                    DetectBarPatternEntry(bar);
            }
            finally
            {
                // The equity is drawn as capital plus simNetUsd on every bar, whether or not a
                // trade is open.
                equitySeries[bar] = initialCapital + simNetUsd;
                // seriesIndex holds the highest bar processed, so recalculating older bars never
                // lowers it.
                if (bar > seriesIndex) seriesIndex = bar;
                // A floating stats window is refreshed only on the last two bars, which avoids
                // rebuilding it for every historical bar.
                if (statsWindowMode == StatsWindowMode.Floating && statsWindow != null && bar >= CurrentBar - 1)
                    UpdateStatsWindow();
            }
        }

        /// <summary>
        /// Builds the equity curve from closed cards that have a dollar profit. liveCards is copied
        /// under syncLock, and the copy is sorted by exit bar, with cards lacking one placed last.
        /// The curve starts at initialCapital and adds each profit in turn. The last point is then
        /// replaced by initialCapital + simNetUsd, so the curve always ends at the simulator's net.
        /// For example, capital 10000 with trades of +200 and -50 gives 10000, 10200 and then the
        /// simulator-based final value.
        /// </summary>
        private List<BarSnapshot> BuildEquityCurve()
        {
            try
            {
                var list = new List<BarSnapshot>();
                List<TradeAnnotation> ts;
                lock (syncLock) ts = liveCards.ToList();
                var completedTrades = ts.Where(t => t.Status == AnnotationStatus.Closed && t.DollarProfit.HasValue).OrderBy(t => t.ExitBar ?? int.MaxValue).ToList();
                double equity = (double)initialCapital;
                int tradeCounter = 0;
                list.Add(new BarSnapshot { Equity = equity, TradeCount = 0 });
                // With no closed trades, a second point is added only when the simulator's net
                // differs from the start by more than 0.01.
                if (completedTrades.Count == 0)
                {
                    double fe = (double)(initialCapital + simNetUsd);
                    if (Math.Abs(fe - equity) > 0.01) list.Add(new BarSnapshot { Equity = fe, TradeCount = 0 });
                    return list;
                }
                foreach (var trade in completedTrades)
                {
                    equity += (double)trade.DollarProfit.GetValueOrDefault();
                    tradeCounter++;
                    list.Add(new BarSnapshot { Equity = equity, TradeCount = tradeCounter });
                }
                double finalEquity = (double)(initialCapital + simNetUsd);
                list[list.Count - 1] = new BarSnapshot { Equity = finalEquity, TradeCount = tradeCounter };
                return list;
            }
            catch (Exception)
            {
                return new List<BarSnapshot>();
            }
        }

        /// <summary>
        /// Converts a candle count into a rough duration label. The chart time frame's Periodicity
        /// and Period properties are read by reflection. Period is accepted as int, short or byte
        /// and falls back to 1. The unit is matched by a case-insensitive substring, and
        /// unrecognised units keep one minute per bar. Integer division truncates the result: 90
        /// five-minute candles are 450 minutes, shown as "~7h". Months count as 30 days.
        /// </summary>
        private string FormatApproximateDuration(int candles)
        {
            try
            {
                int barMinutes = 1;
                var timeFrame = ChartInfo?.TimeFrame;
                if (timeFrame != null)
                {
                    var timeFrameType = timeFrame.GetType();
                    var periodicityProperty = timeFrameType.GetProperty("Periodicity");
                    var periodProperty = timeFrameType.GetProperty("Period");
                    if (periodicityProperty != null && periodProperty != null)
                    {
                        object periodicity = periodicityProperty.GetValue(timeFrame);
                        object periodValue = periodProperty.GetValue(timeFrame);
                        int period = periodValue is int intPeriod ? intPeriod
                            : periodValue is short shortPeriod ? shortPeriod
                            : periodValue is byte bytePeriod ? bytePeriod
                            : 1;
                        string unit = periodicity?.ToString() ?? "";
                        if (unit.Contains("Minute", StringComparison.OrdinalIgnoreCase))
                            barMinutes = Math.Max(1, period);
                        else if (unit.Contains("Hour", StringComparison.OrdinalIgnoreCase))
                            barMinutes = Math.Max(1, period) * 60;
                        else if (unit.Contains("Day", StringComparison.OrdinalIgnoreCase))
                            barMinutes = Math.Max(1, period) * 1440;
                        else if (unit.Contains("Week", StringComparison.OrdinalIgnoreCase))
                            barMinutes = Math.Max(1, period) * 10080;
                    }
                }

                int totalMinutes = candles * barMinutes;
                if (totalMinutes < 60) return $"~{totalMinutes}min";
                if (totalMinutes < 1440) return $"~{totalMinutes / 60}h";
                if (totalMinutes < 10080) return $"~{totalMinutes / 1440}d";
                if (totalMinutes < 43200) return $"~{totalMinutes / 10080}wk";
                return $"~{totalMinutes / 43200}mo";
            }
            catch
            {
                return $"~{candles}bars";
            }
        }

        #endregion
        #region Virtual Session Engine

        /// <summary>
        /// Acts only on bars outside the trading session. A pending is cancelled if
        /// cancelOnSessionEnd is set. An open trade is closed at the bar's close as a Forced exit.
        /// The trade state then reports a daily-loss halt when the day is halted and no halt
        /// otherwise.
        /// </summary>
        private void ProcessVirtualSessionBoundary(int bar)
        {
            var candle = GetCandle(bar);
            if (IsInTradingSession(candle.Time)) return;
            if (strategyState != null && cancelOnSessionEnd)
                CancelPredictivePending(PredictiveCancelReason.SessionEnd, "virtual session boundary");
            if (activeTrade != null)
            {
                TouchUtcClock($"VIRTUAL_SESSION_EXIT | bar={bar}");
                ExitAtPrice(bar, candle.Close, ExitReason.Forced);
                SetTradeState(isHalted ? HaltReason.DailyLossLimit : HaltReason.None, "virtual session end");
                isCardActive = false;
                RedrawIfPossible();
            }
        }

        /// <summary>
        /// Net position is +lots for a buy, -lots for a sell and 0 with no trade. The helpers below
        /// derive the side and the absolute lot count from it.
        /// </summary>
        private decimal GetNetPosition() { if (activeTrade == null) return 0m; return activeTrade.Direction == TradeDirection.Buy ? activeTrade.Lots : -activeTrade.Lots; }
        private bool HasOpenPosition() { return Math.Abs(GetNetPosition()) > 0m; }
        private TradeDirection? GetPositionDirection() { decimal q = GetNetPosition(); if (q > 0) return TradeDirection.Buy; if (q < 0) return TradeDirection.Sell; return null; }
        private int GetOpenLots() => (int)Math.Abs(GetNetPosition());

        /// <summary>
        /// Opens the single virtual position. The stop must be on the losing side of the entry.
        /// Both tick distances must be positive, and the stop must fit inside the min/max tick
        /// limits when those are non-zero. kellyContracts is reset before ResolvePositionSize runs.
        /// A size of zero is recorded in riskNote and no trade is opened. On success, an
        /// ActiveTrade and an Open card are created, and the trade state switches to InPosition.
        /// </summary>
        private void OpenVirtualPosition(int bar, TradeDirection direction, decimal entry, decimal sl, decimal tp, decimal? predictedEntryPrice = null)
        {
            if (!IsLicenseActive) return;
            decimal tick = GetTickSize();
            int slTicks = direction == TradeDirection.Buy ? RoundToTicks(entry - sl, tick) : RoundToTicks(sl - entry, tick);
            int tpTicks = direction == TradeDirection.Buy ? RoundToTicks(tp - entry, tick) : RoundToTicks(entry - tp, tick);
            if ((direction == TradeDirection.Buy && sl >= entry) || (direction == TradeDirection.Sell && sl <= entry) ||
                slTicks <= 0 || tpTicks <= 0) return;
            if ((minStopTicks > 0 && slTicks < minStopTicks) || (maxStopTicks > 0 && slTicks > maxStopTicks)) return;
            kellyContracts = 0;
            int lots = ResolvePositionSize(slTicks, tpTicks);
            if (lots <= 0)
            {
                riskNote = $"Sizing returned 0 lots | Mode={sizingMode} SL={slTicks} TP={tpTicks}";
                TouchUtcClock($"ENTRY_SKIPPED | {riskNote}");
                return;
            }
            riskNote = "";
            // The trailing stop starts at the initial stop, so UpdateTrailingStop moves it only
            // after a close yields a better level.
            activeTrade = new ActiveTrade
            {
                Direction = direction,
                EntryBar = bar,
                EntryPrice = entry,
                ActualEntryPrice = entry,
                ActualEntryAvgPrice = entry,
                ActualFilledLots = lots,
                EntryFilledQty = lots,
                StopLoss = sl,
                TakeProfit = tp,
                Lots = lots,
                TrailingStopPrice = sl,
                TrailingActivated = false,
                ReversalCount = 0,
                LastProcessedBar = bar,
                SameBarExit = false
            };
            if (showTradeLines)
            {
                if (direction == TradeDirection.Buy)
                {
                    FillMissingValues(longSetupSeries, longStopSeries, longTargetSeries, bar, entry, sl, tp);
                }
                else
                {
                    FillMissingValues(shortSetupSeries, shortStopSeries, shortTargetSeries, bar, entry, sl, tp);
                }
            }
            var rm = GetRunMode();
            // As with predictive cards, the TradeId number is eventCounter + 1 and TradeNo comes
            // from the same increment, so the two agree. PredictedEntryPrice defaults to the fill
            // when no prediction was given.
            var ann = new TradeAnnotation
            {
                TradeId = $"HIST-{bar}-{direction}-{eventCounter + 1}",
                TradeNo = ++eventCounter,
                Source = AnnotationSource.Historical,
                Status = AnnotationStatus.Open,
                EntryBar = bar,
                EntryTime = GetCandle(bar).Time,
                Direction = direction,
                EntryPrice = entry,
                StopLoss = sl,
                TakeProfit = tp,
                Lots = lots,
                StopLossTicks = slTicks,
                TakeProfitTicks = tpTicks,
                SumWinTicksAtEntry = sumWinTicks,
                SumLossTicksAtEntry = sumLossTicks,
                RunModeUsed = rm,
                CardLabel = "MODEL",
                PredictedEntryPrice = predictedEntryPrice ?? entry,
                ActualFillPrice = entry,
                EntryOrderType = "Virtual"
            };
            liveCards.Add(ann);
            SetTradeState(HaltReason.InPosition, "virtual entry");
            isCardActive = false;
            activeCardBar = bar;
            lastEntryBar = bar;
            activeTradeId = ann.TradeId;
            TouchUtcClock($"VIRTUAL_ENTRY | {direction} | entry={entry:F2} | sl={sl:F2} | tp={tp:F2} | lots={lots}");
            RedrawIfPossible();
        }

        private string GetVirtualStopTakeProfitText()
        {
            if (activeTrade == null) return "n/a";
            return $"Virtual SL:{activeTrade.StopLoss:F2} TP:{activeTrade.TakeProfit:F2}";
        }

        private bool IsLiveOrderingEnabled() => false;
        /// <summary>
        /// Keeps up to 2000 recent bars. The set rejects duplicates, and the queue preserves
        /// insertion order so the oldest bar is dropped from both once the queue exceeds 2000.
        /// </summary>
        private void TrackRecentBar(int bar) { if (suppressedBars.Add(bar)) deferredBarQueue.Enqueue(bar); while (deferredBarQueue.Count > 2000) { int dropped = deferredBarQueue.Dequeue(); suppressedBars.Remove(dropped); } }

        /// <summary>
        /// Moves the stop to the entry price once per trade, when price has gone breakEvenTicks in
        /// favour. For a buy with entry 100.00, 8 ticks and a tick of 0.25, a high at or above
        /// 102.00 moves the stop to 100.00. A value of zero or less disables it.
        /// </summary>
        private void ApplyBreakEven(int bar)
        {
            if (activeTrade == null || breakEvenTicks <= 0 || activeTrade.BreakEvenApplied) return;
            decimal tick = GetTickSize();
            var candle = GetCandle(bar);
            bool touched = activeTrade.Direction == TradeDirection.Buy
                ? candle.High >= activeTrade.EntryPrice + breakEvenTicks * tick
                : candle.Low <= activeTrade.EntryPrice - breakEvenTicks * tick;
            if (!touched) return;
            activeTrade.StopLoss = activeTrade.EntryPrice;
            activeTrade.BreakEvenApplied = true;
            TouchUtcClock($"VIRTUAL_BE | bar={bar} | stop={activeTrade.StopLoss}");
            RedrawIfPossible();
        }

        /// <summary>
        /// Tracks the best and worst tick distance the bar's high and low reached from the entry.
        /// Each value only grows, so it holds the trade's maximum favourable and adverse excursion.
        /// Nothing is done when the tick size is not positive.
        /// </summary>
        private void UpdateExcursionTicks(int bar)
        {
            if (activeTrade == null) return;
            decimal tick = GetTickSize();
            if (tick <= 0) return;
            var candle = GetCandle(bar);
            int fav, adv;
            if (activeTrade.Direction == TradeDirection.Buy) { fav = RoundToTicks(candle.High - activeTrade.EntryPrice, tick); adv = RoundToTicks(activeTrade.EntryPrice - candle.Low, tick); }
            else { fav = RoundToTicks(activeTrade.EntryPrice - candle.Low, tick); adv = RoundToTicks(candle.High - activeTrade.EntryPrice, tick); }
            if (fav > activeTrade.MfeTicks) activeTrade.MfeTicks = fav;
            if (adv > activeTrade.MaeTicks) activeTrade.MaeTicks = adv;
        }

        /// <summary>
        /// Runs at most once per bar, enforced by LastProcessedBar. For a buy, the candidate stop
        /// is the close minus trailingStopTicks: a close of 105.00 with 8 ticks of 0.25 gives
        /// 103.00. It is adopted only if it is above the current trailing stop. A sell mirrors
        /// this, so the stop never moves against the trade.
        /// </summary>
        private void UpdateTrailingStop(int bar)
        {
            if (activeTrade == null) return;
            if (activeTrade.LastProcessedBar >= bar) return;
            activeTrade.LastProcessedBar = bar;
            decimal tick = GetTickSize();
            var candle = GetCandle(bar);
            decimal candidate;
            bool improved;
            if (activeTrade.Direction == TradeDirection.Buy)
            {
                candidate = candle.Close - trailingStopTicks * tick;
                improved = candidate > activeTrade.TrailingStopPrice;
            }
            else
            {
                candidate = candle.Close + trailingStopTicks * tick;
                improved = candidate < activeTrade.TrailingStopPrice;
            }
            if (!improved) return;
            activeTrade.TrailingStopPrice = candidate;
            activeTrade.TrailingActivated = true;
            activeTrade.StopLoss = candidate;
            TouchUtcClock($"VIRTUAL_TRAIL | bar={bar} | stop={candidate}");
            RedrawIfPossible();
        }

        #endregion
    }
}
