/*
 * Detects footprint (cluster) patterns on bars and uses them to gate trade entries, draw marker
 * cards, size positions and compute session VWAP bands. Per-bar detectors find absorption at the
 * candle high or low and ask or bid imbalance runs. The Try* scanners apply these detectors across
 * a five-bar window that ends at the signal bar (C1 = signalBar-4 through C5 = signalBar), and
 * footprintFilterMode combines the results. TryQueueFootprintSignal evaluates that check and then
 * enters, drops or queues the signal. Queued signals are re-evaluated by RetryPendingEntries on a
 * time throttle until they pass, fail or reach the retry cap. processedOrderIds is the shared
 * ledger, keyed by "bar_direction", that stops any bar and direction from being acted on twice.
 */
namespace ATAS.Indicators
{
    #region Imports

    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;

    #endregion

    public partial class SollaRex : Indicator
    {
        /// <summary>
        /// Sums bid and ask volume over the levels in an upper band measured down from the high,
        /// then requires four things: enough volume or a max-ask level at the high, ask dominance,
        /// a close away from the high, and delta confirmation. It returns false on a null candle,
        /// no levels, a zero range or a non-positive tick size.
        /// </summary>
        private bool HasHighAbsorptionAt(int barIdx)
        {
            var candle = GetCandleSafe(barIdx);
            if (candle == null) return false;

            var levels = GetFootprintLevels(barIdx);
            if (levels.Count == 0) return false;

            var candleRange = candle.High - candle.Low;
            if (candleRange <= 0m) return false;

            var tickSize = GetTickSize();
            if (tickSize <= 0m) return false;

            // Example: High 100, Low 90 and absorptionEdgePct 20 give a band of 2, so the bottom
            // is 98 and only levels priced 98 to 100 are summed.
            var upperBandSize = candleRange * (absorptionEdgePct / 100m);
            var upperBandBottom = candle.High - upperBandSize;

            decimal upperBidSum = 0m;
            decimal upperAskSum = 0m;
            decimal upperLimitSum = 0m;

            foreach (var level in levels)
            {
                if (level.Price >= upperBandBottom)
                {
                    upperBidSum += level.Bid;
                    upperAskSum += level.Ask;
                    upperLimitSum += level.Bid + level.Ask;
                }
            }

            // This picks the level with the largest ask volume. OrderByDescending is stable, so
            // among equal asks the first level in list order wins. If that level sits within half
            // a tick of the high, maxAtHigh alone satisfies the volume, dominance and delta checks
            // below.
            var highLevel = levels.OrderByDescending(x => x.Ask).FirstOrDefault();
            bool maxAtHigh = highLevel != null && Math.Abs(highLevel.Price - candle.High) <= tickSize / 2;

            // The band total counts both sides, so a band with 300 bid and 250 ask passes a
            // minAbsorptionVolume of 500.
            bool hasHighLimit = upperLimitSum >= minAbsorptionVolume || maxAtHigh;
            bool buyersAbsorbed = upperAskSum > upperBidSum || maxAtHigh;

            // The close's position within the range must not exceed 1 -
            // absorptionCloseRejectPct/100. Example: with 30, the limit is 0.7, so on a 90 to 100
            // bar a close of 97 passes (0.7) and 97.5 fails (0.75).
            bool closeAwayFromHigh = (candle.Close - candle.Low) / candleRange <= (1m - absorptionCloseRejectPct / 100m);
            // Delta is only enforced while useDeltaConfirmForAbsorption is true. Otherwise a non-negative
            // delta, an ask sum at least 1.5× the bid sum, or a max-ask level at the high confirms
            // it.
            bool deltaConfirmed = !useDeltaConfirmForAbsorption || candle.Delta >= 0m || upperAskSum >= upperBidSum * 1.5m || maxAtHigh;

            // There is no partial credit: one false condition rejects the bar.
            return hasHighLimit && buyersAbsorbed && closeAwayFromHigh && deltaConfirmed;
        }

        /// <summary>
        /// Counts the bars in the inclusive range firstBar to lastBar whose largest-bid level lies
        /// within half a tick of the candle low. It needs at least two such bars and at least one
        /// bar with negative delta anywhere in the range. A bar without footprint levels is skipped
        /// entirely, so its delta is not considered either.
        /// </summary>
        private bool HasLowAbsorptionRun(int firstBar, int middleBar, int lastBar)
        {
            int count = 0;
            bool hasNegativeDelta = false;
            decimal tick = GetTickSize();

            if (tick <= 0m)
                return false;

            for (int i = firstBar; i <= lastBar; i++)
            {
                // GetCandle is used without a null check, so the range passed in must consist of
                // existing bars.
                var candle = GetCandle(i);
                var levels = GetFootprintLevels(i);

                if (levels.Count == 0)
                    continue;

                var lowLevel = levels.OrderByDescending(x => x.Bid).FirstOrDefault();
                if (lowLevel != null && Math.Abs(lowLevel.Price - candle.Low) <= tick / 2)
                    count++;

                if (candle.Delta < 0m)
                    hasNegativeDelta = true;
            }

            return count >= 2 && hasNegativeDelta;
        }

        /// <summary>
        /// Mirrors HasLowAbsorptionRun for the top side. It counts bars whose largest-ask level
        /// sits within half a tick of the high, and it requires two or more such bars plus at least
        /// one bar with positive delta. Bars with empty footprints count for nothing.
        /// </summary>
        private bool HasHighAbsorptionRun(int firstBar, int middleBar, int lastBar)
        {
            int count = 0;
            bool hasPositiveDelta = false;
            decimal tick = GetTickSize();

            if (tick <= 0m)
                return false;

            for (int i = firstBar; i <= lastBar; i++)
            {
                var candle = GetCandle(i);
                var levels = GetFootprintLevels(i);

                if (levels.Count == 0)
                    continue;

                var highLevel = levels.OrderByDescending(x => x.Ask).FirstOrDefault();
                if (highLevel != null && Math.Abs(highLevel.Price - candle.High) <= tick / 2)
                    count++;

                if (candle.Delta > 0m)
                    hasPositiveDelta = true;
            }

            return count >= 2 && hasPositiveDelta;
        }

        /// <summary>
        /// Checks C1 through C5 in order with CountAskImbalanceRun and stops at the first bar that
        /// matches, so earlier bars take priority. detail names the bar and its run, for example
        /// "C3 BIx4" when the third bar has a run of 4. matchedCount is that single bar's run, not
        /// a total across bars. With no match, detail is "none" and matchedCount is 0.
        /// </summary>
        private bool TryFindBullishImbalance(int c1, int c2, int c3, int c4, int c5, out string detail, out int matchedCount)
        {
            detail = "none";
            matchedCount = 0;

            if (CountAskImbalanceRun(c1, out int run1))
            {
                detail = $"C1 BIx{run1}";
                matchedCount = run1;
                return true;
            }

            if (CountAskImbalanceRun(c2, out int run2))
            {
                detail = $"C2 BIx{run2}";
                matchedCount = run2;
                return true;
            }

            if (CountAskImbalanceRun(c3, out int run3))
            {
                detail = $"C3 BIx{run3}";
                matchedCount = run3;
                return true;
            }

            if (CountAskImbalanceRun(c4, out int run4))
            {
                detail = $"C4 BIx{run4}";
                matchedCount = run4;
                return true;
            }

            if (CountAskImbalanceRun(c5, out int run5))
            {
                detail = $"C5 BIx{run5}";
                matchedCount = run5;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sell-side counterpart of TryFindBullishImbalance, using CountBidImbalanceRun and "SI"
        /// labels, such as "C2 SIx3". The first matching bar in C1 to C5 order wins.
        /// </summary>
        private bool TryFindBearishImbalance(int c1, int c2, int c3, int c4, int c5, out string detail, out int matchedCount)
        {
            detail = "none";
            matchedCount = 0;

            if (CountBidImbalanceRun(c1, out int run1))
            {
                detail = $"C1 SIx{run1}";
                matchedCount = run1;
                return true;
            }

            if (CountBidImbalanceRun(c2, out int run2))
            {
                detail = $"C2 SIx{run2}";
                matchedCount = run2;
                return true;
            }

            if (CountBidImbalanceRun(c3, out int run3))
            {
                detail = $"C3 SIx{run3}";
                matchedCount = run3;
                return true;
            }

            if (CountBidImbalanceRun(c4, out int run4))
            {
                detail = $"C4 SIx{run4}";
                matchedCount = run4;
                return true;
            }

            if (CountBidImbalanceRun(c5, out int run5))
            {
                detail = $"C5 SIx{run5}";
                matchedCount = run5;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns on the first of the five bars that passes PassesAbsorptionFilter and labels it,
        /// for example "C4 ABS-L". detail is assigned on every path, as an out parameter requires,
        /// and falls back to "none".
        /// </summary>
        private bool TryFindLowAbsorption(int c1, int c2, int c3, int c4, int c5, out string detail)
        {
            if (PassesAbsorptionFilter(c1))
            {
                detail = "C1 ABS-L";
                return true;
            }

            if (PassesAbsorptionFilter(c2))
            {
                detail = "C2 ABS-L";
                return true;
            }

            if (PassesAbsorptionFilter(c3))
            {
                detail = "C3 ABS-L";
                return true;
            }

            if (PassesAbsorptionFilter(c4))
            {
                detail = "C4 ABS-L";
                return true;
            }

            if (PassesAbsorptionFilter(c5))
            {
                detail = "C5 ABS-L";
                return true;
            }

            detail = "none";
            return false;
        }

        /// <summary>
        /// Same first-match scan as TryFindLowAbsorption, but it uses HasHighAbsorptionAt and
        /// labels the match "Cn ABS-H".
        /// </summary>
        private bool TryFindHighAbsorption(int c1, int c2, int c3, int c4, int c5, out string detail)
        {
            if (HasHighAbsorptionAt(c1))
            {
                detail = "C1 ABS-H";
                return true;
            }

            if (HasHighAbsorptionAt(c2))
            {
                detail = "C2 ABS-H";
                return true;
            }

            if (HasHighAbsorptionAt(c3))
            {
                detail = "C3 ABS-H";
                return true;
            }

            if (HasHighAbsorptionAt(c4))
            {
                detail = "C4 ABS-H";
                return true;
            }

            if (HasHighAbsorptionAt(c5))
            {
                detail = "C5 ABS-H";
                return true;
            }

            detail = "none";
            return false;
        }

        /// <summary>
        /// Vetoes signals in place. It can only clear bullPassed or bearPassed and never sets them
        /// to true, so a flag the caller already cleared stays cleared. With the filter mode at
        /// None, invalid window bars, or missing data plus fail-open, both flags are left as they
        /// came in.
        /// </summary>
        private void ApplyFootprintFilter(int signalBar,
            IndicatorCandle cpeCandle,
            IndicatorCandle footCandle,
            IndicatorCandle earlyCandle,
            IndicatorCandle lateCandle,
            IndicatorCandle triggerCandle,
            ref bool bullPassed,
            ref bool bearPassed)
        {
            if (footprintFilterMode == FootprintFilterMode.None)
                return;

            // This maps the five-bar window onto absolute indices. For example, signalBar 100
            // gives C1..C5 = 96, 97, 98, 99, 100.
            int cpeIndex = signalBar - 4;
            int footIndex = signalBar - 3;
            int earlyBullIndex = signalBar - 2;
            int lateBullIndex = signalBar - 1;
            int triggerIndex = signalBar;

            // If any window bar is invalid, the method returns without touching the flags, so the
            // signal passes through unfiltered.
            if (!IsBarValid(cpeIndex) ||
                !IsBarValid(footIndex) ||
                !IsBarValid(earlyBullIndex) ||
                !IsBarValid(lateBullIndex) ||
                !IsBarValid(triggerIndex))
                return;

            // A single bar with levels anywhere in the window counts as having cluster data.
            bool hasClusterData = GetFootprintLevels(cpeIndex).Count > 0
                || GetFootprintLevels(footIndex).Count > 0
                || GetFootprintLevels(earlyBullIndex).Count > 0
                || GetFootprintLevels(lateBullIndex).Count > 0
                || GetFootprintLevels(triggerIndex).Count > 0;

            // The bypass is logged in both cases. footprintFailOpen then decides whether the
            // signal survives or both directions are blocked.
            if (!hasClusterData)
            {
                TouchUtcClock($"FOOTPRINT_BYPASS | no cluster data in C1-C5 | bar={signalBar}");

                if (footprintFailOpen)
                    return;

                bullPassed = false;
                bearPassed = false;
                return;
            }

            // All four detectors run regardless of mode, and the switch below picks which of them
            // matter.
            bool bullishAbsorption = TryFindLowAbsorption(cpeIndex, footIndex, earlyBullIndex, lateBullIndex, triggerIndex, out _);
            bool bearishAbsorption = TryFindHighAbsorption(cpeIndex, footIndex, earlyBullIndex, lateBullIndex, triggerIndex, out _);

            bool bullishImbalance = TryFindBullishImbalance(cpeIndex, footIndex, earlyBullIndex, lateBullIndex, triggerIndex,
                out _, out _);
            bool bearishImbalance = TryFindBearishImbalance(cpeIndex, footIndex, earlyBullIndex, lateBullIndex, triggerIndex,
                out _, out _);

            bool bullishPosDelta = triggerCandle.Delta > 0;
            bool bearishNegDelta = triggerCandle.Delta < 0;

            bool bullOk = true;
            bool bearOk = true;

            // ImbalanceOrAbsorption also accepts the trigger candle's delta sign on its own, so a
            // positive delta alone lets a bull signal through. Any mode not listed leaves both
            // sides at true.
            switch (footprintFilterMode)
            {
                case FootprintFilterMode.ImbalanceOnly:
                    bullOk = bullishImbalance;
                    bearOk = bearishImbalance;
                    break;

                case FootprintFilterMode.AbsorptionOnly:
                    bullOk = bullishAbsorption;
                    bearOk = bearishAbsorption;
                    break;

                case FootprintFilterMode.ImbalanceOrAbsorption:
                    bullOk = bullishImbalance || bullishAbsorption || bullishPosDelta;
                    bearOk = bearishImbalance || bearishAbsorption || bearishNegDelta;
                    break;

                case FootprintFilterMode.ImbalanceAndAbsorption:
                    bullOk = bullishImbalance && bullishAbsorption;
                    bearOk = bearishImbalance && bearishAbsorption;
                    break;
            }

            // The flags are only lowered here, never raised.
            if (!bullOk) bullPassed = false;
            if (!bearOk) bearPassed = false;
        }

        /// <summary>
        /// The boundary is inclusive: with CurrentBar 500 and a lookback of 100, bars 400 and later
        /// are retained.
        /// </summary>
        private bool IsWithinRetention(int barIdx)
        {
            if (footprintMarkerLookbackBars <= 0)
                return true;

            // This keeps the last footprintMarkerLookbackBars bars. A footprintMarkerLookbackBars of zero or less keeps everything.
            return barIdx >= CurrentBar - footprintMarkerLookbackBars;
        }

        /// <summary>
        /// The same cutoff as IsWithinRetention is applied, and only cards strictly older than it
        /// are removed. With CurrentBar 500 and a lookback of 100, a card on bar 400 survives and
        /// one on bar 399 is removed.
        /// </summary>
        private void PruneOutOfRetentionMarkers()
        {
            if (footprintMarkerLookbackBars <= 0)
                return;

            int cutoffBar = CurrentBar - footprintMarkerLookbackBars;
            cardHistory.RemoveAll(card => card.Bar < cutoffBar);
        }

        /// <summary>
        /// Rebuilds the marker cards for one bar. It gates on the license, the display setting and
        /// bar validity, deletes the bar's old cards, and then adds up to four new ones. Buy
        /// imbalance and low absorption cards use Top = false; sell imbalance and high absorption
        /// cards use Top = true.
        /// </summary>
        private void DrawBarMarkers(int barIdx)
        {
            if (!IsLicenseActive)
                return;

            if (!showFootprintMarkers)
                return;

            if (!IsBarValid(barIdx))
                return;

            // Removal happens before the retention check. Calling this for a bar outside retention
            // therefore erases its cards without redrawing them, and calling it repeatedly on a
            // bar never duplicates cards.
            cardHistory.RemoveAll(card => card.Bar == barIdx);

            if (!IsWithinRetention(barIdx))
                return;

            bool hasBuyImbalance = CountAskImbalanceRun(barIdx, out int buyRun);
            bool hasSellImbalance = CountBidImbalanceRun(barIdx, out int sellRun);
            bool hasLowAbsorption = PassesAbsorptionFilter(barIdx);
            bool hasHighAbsorption = HasHighAbsorptionAt(barIdx);

            // A bar with no pattern keeps no cards, because the old ones were already removed
            // above.
            if (!hasBuyImbalance && !hasSellImbalance && !hasLowAbsorption && !hasHighAbsorption)
                return;

            Color buyColor = Color.FromArgb(230, 0, 230, 118);
            Color sellColor = Color.FromArgb(230, 255, 23, 68);
            Color highAbsorptionColor = Color.FromArgb(230, 64, 196, 255);
            Color lowAbsorptionColor = Color.FromArgb(230, 255, 193, 7);

            if (hasBuyImbalance)
                cardHistory.Add(new CardEntry { Bar = barIdx, Text = $"BIx{buyRun}", Color = buyColor, Top = false });

            if (hasSellImbalance)
                cardHistory.Add(new CardEntry { Bar = barIdx, Text = $"SIx{sellRun}", Color = sellColor, Top = true });

            if (hasLowAbsorption)
                cardHistory.Add(new CardEntry { Bar = barIdx, Text = "ABS-L", Color = lowAbsorptionColor, Top = false });

            if (hasHighAbsorption)
                cardHistory.Add(new CardEntry { Bar = barIdx, Text = "ABS-H", Color = highAbsorptionColor, Top = true });
        }

        /// <summary>
        /// Produces ids such as "120_Long". The same key is used in processedFillIds,
        /// processedOrderIds and the pending annotations, which ties marker drawing, entries and
        /// retries for one bar and direction together.
        /// </summary>
        private static string BuildSignalKey(int signalBar, TradeDirection direction)
            => $"{signalBar}_{direction}";

        /// <summary>
        /// Removes the signalsByBar entries for the five-bar window ending at signalBar. Negative
        /// indices near the start of the chart are skipped, so signalBar 2 clears only bars 0 to 2.
        /// </summary>
        private void ClearBarWindowSignals(int signalBar)
        {
            for (int i = signalBar - 4; i <= signalBar; i++)
                if (i >= 0) signalsByBar.Remove(i);
        }

        /// <summary>
        /// Runs its checks in a fixed order and returns the reason for the first failure. The
        /// reasons are "InvalidBar", "CandleNull", "ClusterLevelsEmpty", "BidAskAllZero" and
        /// "MaxVolumeLevelUnavailable". EvaluateFootprintCheck prefixes each one with its bar, as
        /// in "Bar98:ClusterLevelsEmpty".
        /// </summary>
        private bool ValidateFootprintBar(int barIdx, out string reason)
        {
            reason = "";

            if (!IsBarValid(barIdx))
            {
                reason = "InvalidBar";
                return false;
            }

            if (GetCandleSafe(barIdx) == null)
            {
                reason = "CandleNull";
                return false;
            }

            var levels = GetFootprintLevels(barIdx);
            if (levels.Count == 0)
            {
                reason = "ClusterLevelsEmpty";
                return false;
            }

            decimal bidSum = 0m;
            decimal askSum = 0m;
            foreach (var level in levels)
            {
                bidSum += level.Bid;
                askSum += level.Ask;
            }

            // The bid and ask totals together must be positive, so a bar whose levels all show
            // zero volume counts as not ready.
            if (bidSum + askSum <= 0m)
            {
                reason = "BidAskAllZero";
                return false;
            }

            if (levels.OrderByDescending(x => x.Bid + x.Ask).FirstOrDefault() == null)
            {
                reason = "MaxVolumeLevelUnavailable";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Applies the same mode table as ApplyFootprintFilter, but it sets both pass flags from
        /// scratch and also returns every component. EvaluateFootprintCheck can then report why a
        /// side passed. Bar validity is not checked here, so callers check it first. A mode outside
        /// the four cases leaves both flags at true.
        /// </summary>
        private void EvaluateFootprintFilters(int signalBar,
            IndicatorCandle trigger,
            out bool bullPassed,
            out bool bearPassed,
            out bool hasLowAbsorption,
            out bool hasHighAbsorption,
            out bool hasBullishImbalance,
            out bool hasBearishImbalance,
            out bool bullishDelta,
            out bool bearishDelta)
        {
            int cpeIndex = signalBar - 4;
            int footIndex = signalBar - 3;
            int earlyBullIndex = signalBar - 2;
            int lateBullIndex = signalBar - 1;

            hasLowAbsorption = TryFindLowAbsorption(cpeIndex, footIndex, earlyBullIndex, lateBullIndex, signalBar, out _);
            hasHighAbsorption = TryFindHighAbsorption(cpeIndex, footIndex, earlyBullIndex, lateBullIndex, signalBar, out _);
            hasBullishImbalance = TryFindBullishImbalance(cpeIndex, footIndex, earlyBullIndex, lateBullIndex, signalBar, out _, out _);
            hasBearishImbalance = TryFindBearishImbalance(cpeIndex, footIndex, earlyBullIndex, lateBullIndex, signalBar, out _, out _);
            bullishDelta = trigger.Delta > 0m;
            bearishDelta = trigger.Delta < 0m;

            bullPassed = true;
            bearPassed = true;

            switch (footprintFilterMode)
            {
                case FootprintFilterMode.ImbalanceOnly:
                    bullPassed = hasBullishImbalance;
                    bearPassed = hasBearishImbalance;
                    break;

                case FootprintFilterMode.AbsorptionOnly:
                    bullPassed = hasLowAbsorption;
                    bearPassed = hasHighAbsorption;
                    break;

                case FootprintFilterMode.ImbalanceOrAbsorption:
                    bullPassed = hasBullishImbalance || hasLowAbsorption || bullishDelta;
                    bearPassed = hasBearishImbalance || hasHighAbsorption || bearishDelta;
                    break;

                case FootprintFilterMode.ImbalanceAndAbsorption:
                    bullPassed = hasBullishImbalance && hasLowAbsorption;
                    bearPassed = hasBearishImbalance && hasHighAbsorption;
                    break;
            }
        }

        /// <summary>
        /// Builds a FootprintCheckResult through a fixed order of checks. Filter off gives Pass. An
        /// invalid window start or end gives DataNotReady. Any bar in the window failing validation
        /// gives DataNotReady with a bar-tagged reason. Missing cluster data is then settled by the
        /// settings. Otherwise the mode result for the requested direction decides between Pass and
        /// Fail.
        /// </summary>
        private FootprintCheckResult EvaluateFootprintCheck(int signalBar, TradeDirection direction, IndicatorCandle trigger)
        {
            var result = new FootprintCheckResult
            {
                BarIndex = signalBar,
                Direction = direction
            };

            if (footprintFilterMode == FootprintFilterMode.None)
            {
                result.Status = FootprintCheckStatus.Pass;
                result.Reason = "FilterOff";
                return result;
            }

            int cpeIndex = signalBar - 4;
            int triggerIndex = signalBar;

            // Only the two ends of the window are checked here. The bars in between are covered by
            // the ValidateFootprintBar loop, which tests each one.
            if (!IsBarValid(cpeIndex) || !IsBarValid(triggerIndex))
            {
                result.Status = FootprintCheckStatus.DataNotReady;
                result.Reason = "InvalidBars";
                return result;
            }

            // A bar that is not ready yields DataNotReady rather than Fail, which leaves the
            // caller free to queue a retry once cluster data arrives.
            for (int i = cpeIndex; i <= triggerIndex; i++)
            {
                if (!ValidateFootprintBar(i, out var clusterReason))
                {
                    result.Status = FootprintCheckStatus.DataNotReady;
                    result.Reason = $"Bar{i}:{clusterReason}";
                    return result;
                }
            }

            bool hasClusterData = false;
            for (int i = cpeIndex; i <= triggerIndex; i++)
            {
                if (GetFootprintLevels(i).Count > 0)
                {
                    hasClusterData = true;
                    break;
                }
            }

            // treatEmptyClusterAsDataNotReady is consulted before footprintFailOpen, so when both
            // are set the result is DataNotReady, not Pass.
            if (!hasClusterData)
            {
                if (treatEmptyClusterAsDataNotReady)
                {
                    result.Status = FootprintCheckStatus.DataNotReady;
                    result.Reason = "NoClusterData";
                    return result;
                }

                if (footprintFailOpen)
                {
                    result.Status = FootprintCheckStatus.Pass;
                    result.Reason = "FailOpen";
                    return result;
                }

                result.Status = FootprintCheckStatus.Fail;
                result.Reason = "NoClusterData";
                return result;
            }

            EvaluateFootprintFilters(
                signalBar,
                trigger,
                out var bullPassed,
                out var bearPassed,
                out var hasLowAbsorption,
                out var hasHighAbsorption,
                out var hasBullishImbalance,
                out var hasBearishImbalance,
                out _,
                out _);

            result.HasLowAbsorption = hasLowAbsorption;
            result.HasHighAbsorption = hasHighAbsorption;
            result.HasBullishImbalance = hasBullishImbalance;
            result.HasBearishImbalance = hasBearishImbalance;
            // The direction-specific fields map Long to low absorption and bullish imbalance, and
            // Short to high absorption and bearish imbalance.
            result.HasAbsorption = direction == TradeDirection.Long ? hasLowAbsorption : hasHighAbsorption;
            result.HasImbalance = direction == TradeDirection.Long ? hasBullishImbalance : hasBearishImbalance;

            // The delta flags are discarded above, but they are already folded into bullPassed and
            // bearPassed under ImbalanceOrAbsorption.
            bool pass = direction == TradeDirection.Long ? bullPassed : bearPassed;
            result.Status = pass ? FootprintCheckStatus.Pass : FootprintCheckStatus.Fail;
            result.Reason = pass ? "Pass" : "ConditionsNotMet";
            return result;
        }

        /// <summary>
        /// Draws the markers for a signal once per bar and direction key. A repeated call is
        /// ignored unless overrideRepaint is true, which RetryPendingEntries passes to force a
        /// redraw. It clears the window's signals, draws the signal bar, and then redraws up to
        /// footprintRetryRecentBars-1 earlier bars.
        /// </summary>
        private void ProcessSignalBar(int signalBar, TradeDirection direction, bool overrideRepaint)
        {
            if (!IsLicenseActive)
                return;

            if (!showFootprintMarkers)
                return;

            string key = BuildSignalKey(signalBar, direction);
            if (processedFillIds.Contains(key) && !overrideRepaint)
                return;

            ClearBarWindowSignals(signalBar);
            DrawBarMarkers(signalBar);

            // Example: signalBar 100 with footprintRetryRecentBars 3 loops over bars 98 to 100.
            // Bar 100 is skipped because it is already drawn, so bars 98 and 99 are redrawn. A
            // setting of 1 or less redraws nothing extra.
            for (int bar = Math.Max(0, signalBar - footprintRetryRecentBars + 1); bar <= signalBar; bar++)
            {
                if (bar == signalBar || !IsBarValid(bar))
                    continue;

                DrawBarMarkers(bar);
            }

            // The key is recorded only after drawing. The early returns for the license or for
            // markers turned off leave it unrecorded, so a later call can still draw.
            processedFillIds.Add(key);
        }

        /// <summary>
        /// Decides what happens to a new signal. Once processedOrderIds holds its key, every later
        /// call for that bar and direction does nothing. Pass enters immediately, Fail consumes the
        /// key, and DataNotReady is handled by run mode and settings.
        /// </summary>
        private void TryQueueFootprintSignal(int signalBar, TradeDirection direction, decimal entryPrice, decimal stopLoss, decimal takeProfit, IndicatorCandle trigger, decimal offset)
        {
            if (!IsLicenseActive)
                return;

            string attemptId = BuildSignalKey(signalBar, direction);

            if (processedOrderIds.Contains(attemptId))
                return;

            FootprintCheckResult checkResult = EvaluateFootprintCheck(signalBar, direction, trigger);
            // PlaceMarketEntry records the key itself, so it is not added here.
            if (checkResult.Status == FootprintCheckStatus.Pass)
            {
                PlaceMarketEntry(signalBar, direction, entryPrice, stopLoss, takeProfit, offset, checkResult, attemptId);
                return;
            }

            // A definite failure is final: recording the key stops the same signal from being
            // re-evaluated on later ticks.
            if (checkResult.Status == FootprintCheckStatus.Fail)
            {
                processedOrderIds.Add(attemptId);
                return;
            }

            // DataNotReady is resolved in this order. LiveStrict drops the signal. Fast retry with
            // live ordering queues it. Fail-open enters anyway. Anything else drops it.
            if (checkResult.Status == FootprintCheckStatus.DataNotReady)
            {
                if (GetRunMode() == StrategyRunMode.LiveStrict)
                {
                    processedOrderIds.Add(attemptId);
                    return;
                }
                if (EffectiveEnableFastFootprintRetry && IsLiveOrderingEnabled())
                {
                    QueuePendingEntry(signalBar, direction, entryPrice, stopLoss, takeProfit, offset, checkResult.Reason);
                    // The arrow is placed right away at the trigger's low minus offset, or its
                    // high plus offset, even though the entry is still pending. The key is not
                    // recorded, because QueuePendingEntry's own duplicate check blocks a second
                    // queue.
                    if (direction == TradeDirection.Long)
                        longSeries[signalBar] = trigger.Low - offset;
                    else
                        shortSeries[signalBar] = trigger.High + offset;
                    return;
                }

                if (footprintFailOpen)
                {
                    PlaceMarketEntry(signalBar, direction, entryPrice, stopLoss, takeProfit, offset, checkResult, attemptId);
                    return;
                }

                processedOrderIds.Add(attemptId);
            }
        }

        /// <summary>
        /// Records attemptId before anything else, so a call blocked by cooldown still consumes the
        /// attempt and is never retried. The arrow is drawn before the cooldown check, so a blocked
        /// entry still shows its arrow but opens no position.
        /// </summary>
        private void PlaceMarketEntry(
            int signalBar,
            TradeDirection direction,
            decimal entryPrice,
            decimal stopLoss,
            decimal takeProfit,
            decimal offset,
            FootprintCheckResult contextResult,
            string attemptId)
        {
            if (!IsLicenseActive)
                return;

            if (processedOrderIds.Contains(attemptId))
                return;

            processedOrderIds.Add(attemptId);

            // GetCandle is used without a null check, so signalBar must be an existing bar.
            var candle = GetCandle(signalBar);

            if (direction == TradeDirection.Long)
                longSeries[signalBar] = candle.Low - offset;
            else
                shortSeries[signalBar] = candle.High + offset;

            if (!IsOutsideCooldown(signalBar))
                return;

            // activeCardBar is set to the signal bar before the virtual position opens, and the
            // marker drawing runs after it.
            activeCardBar = signalBar;
            OpenVirtualPosition(signalBar, direction, entryPrice, stopLoss, takeProfit, null);
            ProcessSignalBar(signalBar, direction, false);
        }

        /// <summary>
        /// Adds an AnnotationEntry unless the key has already been processed or is already queued,
        /// so each bar and direction has at most one pending entry. The key is not added to
        /// processedOrderIds here. RetryPendingEntries consumes it later. RetryCount starts at 0
        /// and LastRetryTime at MinValue.
        /// </summary>
        private void QueuePendingEntry(
            int signalBar,
            TradeDirection direction,
            decimal entryPrice,
            decimal stopLoss,
            decimal takeProfit,
            decimal offset,
            string reason)
        {
            string id = BuildSignalKey(signalBar, direction);
            if (processedOrderIds.Contains(id))
                return;

            if (annotations.Any(p => p.Id == id))
                return;

            var pending = new AnnotationEntry
            {
                Id = id,
                SignalBar = signalBar,
                CreatedAtBar = CurrentBar,
                CreatedAtTime = DateTime.UtcNow,
                Direction = direction,
                PlannedEntryPrice = entryPrice,
                StopLossPrice = stopLoss,
                TakeProfitPrice = takeProfit,
                RetryCount = 0,
                LastRetryTime = DateTime.MinValue,
                PatternConfirmed = true,
                Reason = reason,
                ArrowOffset = offset
            };

            annotations.Add(pending);
        }

        /// <summary>
        /// Returns the current bar's close, or the previous bar's close if the current bar is
        /// invalid. It returns 0 when neither bar is available or reading throws. CanSubmitEntry
        /// treats 0 as unknown and skips the price-deviation check.
        /// </summary>
        private decimal ReadLastClose()
        {
            try
            {
                if (IsBarValid(CurrentBar))
                    return GetCandle(CurrentBar).Close;

                if (CurrentBar > 0 && IsBarValid(CurrentBar - 1))
                    return GetCandle(CurrentBar - 1).Close;
            }
            catch
            {
            }

            return 0m;
        }

        /// <summary>
        /// Runs the gates in a fixed order, and the first one that blocks supplies blockReason:
        /// local position or card, daily halt, broker position under live ordering, runtime halt
        /// reason, entry lock time, already submitted bar, and then price drift.
        /// </summary>
        private bool CanSubmitEntry(AnnotationEntry pending, out string blockReason)
        {
            blockReason = string.Empty;

            if (activeTrade != null || isCardActive)
            {
                blockReason = "PositionOpen";
                return false;
            }

            if (isHalted)
            {
                blockReason = "DailyLimit";
                return false;
            }

            if (IsLiveOrderingEnabled() && HasOpenPosition())
            {
                blockReason = "BrokerPosition";
                return false;
            }

            if (haltReason != HaltReason.None)
            {
                blockReason = $"Runtime={haltReason}";
                return false;
            }

            if (DateTime.UtcNow < entryLockUntilUtc)
            {
                blockReason = "EntryLock";
                return false;
            }

            if (suppressedBars.Contains(pending.SignalBar))
            {
                blockReason = "AlreadySubmitted";
                return false;
            }

            decimal tick = GetTickSize();
            // Drift is checked only when the tick size, the deviation limit and the current price
            // are all positive. Example: tick 0.25, planned 100 and last 101.5 give 6 ticks. With
            // a limit of 4 this blocks as "PriceDev6t", and F0 rounds fractional ticks for
            // display.
            if (tick > 0m && EffectiveMaxDelayedEntryDeviationTicks > 0)
            {
                decimal currentPrice = ReadLastClose();
                if (currentPrice > 0m)
                {
                    decimal deviationTicks = Math.Abs(currentPrice - pending.PlannedEntryPrice) / tick;
                    if (deviationTicks > EffectiveMaxDelayedEntryDeviationTicks)
                    {
                        blockReason = $"PriceDev{deviationTicks:F0}t";
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Live-ordering entry for a pending signal. It draws the arrow, opens the virtual position
        /// at the planned prices and records the key. Unlike PlaceMarketEntry, it applies no
        /// cooldown check and draws no markers. A missing candle returns before the key is
        /// recorded.
        /// </summary>
        private void SubmitSignalEntry(AnnotationEntry pending, FootprintCheckResult context)
        {
            if (!IsLicenseActive)
                return;

            if (processedOrderIds.Contains(pending.Id))
                return;

            IndicatorCandle candle = GetCandleSafe(pending.SignalBar);
            if (candle == null)
                return;

            if (pending.Direction == TradeDirection.Long)
                longSeries[pending.SignalBar] = candle.Low - pending.ArrowOffset;
            else
                shortSeries[pending.SignalBar] = candle.High + pending.ArrowOffset;

            activeCardBar = pending.SignalBar;

            OpenVirtualPosition(pending.SignalBar, pending.Direction, pending.PlannedEntryPrice,
                pending.StopLossPrice, pending.TakeProfitPrice, null);
            processedOrderIds.Add(pending.Id);
        }

        /// <summary>
        /// Re-evaluates each queued entry whose throttle interval has passed. The list is walked
        /// backwards so that RemoveAt(i) never shifts an entry still waiting to be visited. Every
        /// visit advances RetryCount. Pass and Fail always remove the entry and record its key.
        /// DataNotReady keeps the entry until RetryCount reaches EffectiveMaxFootprintRetryCount.
        /// </summary>
        private void RetryPendingEntries()
        {
            if (!IsLicenseActive)
                return;

            if (!EffectiveEnableFastFootprintRetry || annotations.Count == 0)
                return;

            var now = DateTime.UtcNow;

            for (int i = annotations.Count - 1; i >= 0; i--)
            {
                var pending = annotations[i];

                // The retry interval is throttled by footprintRetryIntervalMs, in milliseconds. The first
                // attempt, with LastRetryTime at MinValue, always runs.
                if (pending.LastRetryTime != DateTime.MinValue &&
                    (now - pending.LastRetryTime).TotalMilliseconds < footprintRetryIntervalMs)
                    continue;

                // The timestamp and count are advanced before evaluation, so every branch below,
                // including a missing candle, counts as one attempt.
                pending.LastRetryTime = now;
                pending.RetryCount++;

                // The delay is measured from CreatedAtBar, the bar on which the entry was queued,
                // not from SignalBar. Example: queued at 205 and now at 208 gives 3, which exceeds
                // a limit of 2 and produces "DelayTooLarge".
                var barsSinceSignal = Math.Max(0, CurrentBar - pending.CreatedAtBar);

                // The window's signals are cleared on every visit, before the check runs.
                ClearBarWindowSignals(pending.SignalBar);

                var trigger = GetCandleSafe(pending.SignalBar);
                if (trigger == null)
                {
                    // A bar that stays unavailable is dropped only after the retry cap, and its
                    // key is recorded so it is never queued again.
                    if (pending.RetryCount >= EffectiveMaxFootprintRetryCount)
                    {
                        processedOrderIds.Add(pending.Id);
                        annotations.RemoveAt(i);
                    }

                    continue;
                }

                var context = EvaluateFootprintCheck(pending.SignalBar, pending.Direction, trigger);

                if (context.Status == FootprintCheckStatus.Pass)
                {
                    pending.FootprintConfirmed = true;
                    // MarkerDrawn keeps the forced redraw to one per pending entry.
                    if (drawDelayedFootprintMarkers && !pending.MarkerDrawn)
                    {
                        ProcessSignalBar(pending.SignalBar, pending.Direction, true);
                        pending.MarkerDrawn = true;
                    }

                    string blockReason = "";
                    bool canExecuteNow = false;
                    // Delayed entry must be enabled and within the bar-delay limit before
                    // CanSubmitEntry runs its gates. blockReason records which gate stopped it.
                    if (!AllowsDelayedFootprintMarketEntry)
                        blockReason = "DelayedEntryDisabled";
                    else if (barsSinceSignal > EffectiveMaxDelayedEntryBars)
                        blockReason = "DelayTooLarge";
                    else
                        canExecuteNow = CanSubmitEntry(pending, out blockReason);

                    if (canExecuteNow)
                    {
                        // Live ordering goes through SubmitSignalEntry. Otherwise PlaceMarketEntry
                        // runs, which also applies cooldown and draws markers.
                        if (IsLiveOrderingEnabled())
                        {
                            SubmitSignalEntry(pending, context);
                        }
                        else
                        {
                            PlaceMarketEntry(
                                pending.SignalBar,
                                pending.Direction,
                                pending.PlannedEntryPrice,
                                pending.StopLossPrice,
                                pending.TakeProfitPrice,
                                pending.ArrowOffset,
                                context,
                                pending.Id);
                        }
                    }
                    else if (drawDelayedFootprintMarkers)
                    {
                        WriteLogLine("Delayed marker drawn but no delayed entry | id=" + pending.Id);
                    }

                    // The pending entry is consumed whether or not an entry was placed, so a
                    // blocked delayed entry is not retried.
                    processedOrderIds.Add(pending.Id);
                    annotations.RemoveAt(i);
                }
                else if (context.Status == FootprintCheckStatus.Fail)
                {
                    processedOrderIds.Add(pending.Id);
                    annotations.RemoveAt(i);
                }
                else
                {
                    if (pending.RetryCount >= EffectiveMaxFootprintRetryCount)
                    {
                        processedOrderIds.Add(pending.Id);
                        annotations.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Picks the contract count by sizingMode. The default and the martingale base are lotSize,
        /// floored at 1. Martingale sizes from martingaleStopTicks, while Kelly sizes from
        /// stopTicks and does not use the lotSize cap.
        /// </summary>
        private int ResolvePositionSize(int stopTicks, int martingaleStopTicks)
        {
            int cap = Math.Max(1, lotSize);
            switch (sizingMode)
            {
                case SizingMode.Martingale:
                    return CalculateMartingaleContracts(martingaleStopTicks, cap);
                case SizingMode.Kelly:
                    return CalculateKellyContracts(stopTicks);
                default:
                    return cap;
            }
        }

        /// <summary>
        /// Sizes from the equity initialCapital + simNetUsd, which is taken as 0 when
        /// initialCapital is not positive. The risk budget is the smaller of equity × kellyFraction
        /// and equity × kellyMaxRiskPct/100, divided by stopTicks × pricePerTick and floored.
        /// Example: equity 10000, fraction 0.2 and 2% give min(2000, 200) = 200. With 8 ticks at
        /// 12.5 that is 100 per contract, so 2 contracts.
        /// </summary>
        private int CalculateKellyContracts(int stopTicks)
        {
            decimal accountValue = initialCapital > 0m
                ? initialCapital + simNetUsd
                : 0m;

            // Without equity, a stop distance or a tick value, risk cannot be priced, so the
            // configured lot is used. It is returned only while kellyCanSkipTrade is false.
            if (accountValue <= 0m || stopTicks <= 0 || pricePerTick <= 0m)
            {
                kellyContracts = Math.Max(1, lotSize);
                return !kellyCanSkipTrade ? kellyContracts : 0;
            }

            // A full window with a non-positive edge falls back to the configured lot, and
            // kellyContracts is set to that size.
            if (recentOutcomes.Count >= kellyLookbackTrades && kellyFraction <= 0m)
            {
                kellyContracts = Math.Max(1, lotSize);
                return !kellyCanSkipTrade ? kellyContracts : 0;
            }

            decimal riskPerContract = stopTicks * pricePerTick;
            decimal fractionalRisk = accountValue * Math.Max(0m, kellyFraction);
            decimal capBudget = accountValue * (kellyMaxRiskPct / 100m);
            // A fraction of zero or less reaches this line only while the outcome window is still
            // filling, because the full-window case returned above. Those trades are sized by the
            // percentage cap alone.
            decimal riskBudget = kellyFraction > 0m ? Math.Min(fractionalRisk, capBudget) : capBudget;
            // The floor of 1 means a budget smaller than one contract's risk still trades a single
            // contract.
            int sizedContracts = Math.Max(1, (int)Math.Floor(riskBudget / riskPerContract));

            kellyContracts = sizedContracts;
            return sizedContracts;
        }

        /// <summary>
        /// Grows the size to win back martingaleDebt. With no debt or no stop distance it returns
        /// the configured base. If the debt exceeds a positive maxMartingaleDebtUsd, it sets the
        /// halt state, logs it and returns 0 contracts.
        /// </summary>
        private int CalculateMartingaleContracts(int stopTicks, int configuredBase)
        {
            if (martingaleDebt <= 0m || stopTicks <= 0)
                return configuredBase;

            if (maxMartingaleDebtUsd > 0m && martingaleDebt > maxMartingaleDebtUsd)
            {
                isHalted = true;
                SetTradeState(HaltReason.MartingaleDebtCap, "martingale debt cap");
                TouchUtcClock("HALTED_ENTERED | Martingale debt cap");
                ValidateLicense("⚠️ Martingale debt cap reached. Trading halted.");
                return 0;
            }

            decimal riskPerContract = stopTicks * pricePerTick;
            // A pricePerTick of zero or less makes the risk non-positive, and the base size is
            // used instead of dividing by it.
            if (riskPerContract <= 0m)
                return configuredBase;

            // The size is chosen to recover martingaleDebt in one stop-sized move, rounded up,
            // never below the base, and capped at maxMartingaleLots. Example: 450 owed with 100
            // risk per contract gives ceil(4.5) = 5 contracts.
            int reboundContracts = Math.Max(configuredBase, (int)Math.Ceiling(martingaleDebt / riskPerContract));
            // The maxMartingaleLots cap is applied after the base floor, so a cap below the base
            // wins.
            return Math.Min(reboundContracts, maxMartingaleLots);
        }

        /// <summary>
        /// Sets kellyFraction to (b·p − (1 − p)) / b, where p is the window's win rate and b is
        /// riskRewardRatio, taken as 1 when not positive. Example: p 0.6 and b 2 give (1.2 − 0.4) /
        /// 2 = 0.4. Until the window is full the fraction stays 0.
        /// </summary>
        private void RecalculateKellyFraction()
        {
            if (recentOutcomes.Count < kellyLookbackTrades)
            {
                kellyFraction = 0m;
                return;
            }

            // recentWins counts the wins in the queue, so this is wins divided by trades in
            // the window. Example: 6 wins in 10 trades gives 0.6.
            decimal empiricalWinProb = (decimal)recentWins / recentOutcomes.Count;
            decimal safeRewardRiskRatio = riskRewardRatio <= 0m ? 1m : riskRewardRatio;
            kellyFraction = (safeRewardRiskRatio * empiricalWinProb - (1m - empiricalWinProb)) / safeRewardRiskRatio;
        }

        /// <summary>
        /// Keeps a rolling window of trade outcomes. Short-circuit evaluation means the oldest
        /// outcome is dequeued only when the window is full, and recentWins drops only if that
        /// outcome was a win. recentWins therefore always matches the wins in the queue before the
        /// fraction is recomputed.
        /// </summary>
        private void RecordTradeOutcome(bool isWin)
        {
            if (recentOutcomes.Count >= kellyLookbackTrades && recentOutcomes.Dequeue())
                recentWins--;

            recentOutcomes.Enqueue(isWin);

            if (isWin)
                recentWins++;

            RecalculateKellyFraction();
        }

        /// <summary>
        /// Computes a session-anchored VWAP: the volume-weighted mean of typical price over the
        /// current trading-day segment, with bands at volume-weighted standard deviations. When the
        /// filter and the display are both off, bars outside the session, or no weight all write
        /// zeros for this bar. Points are keyed by bar index, so reprocessing the live bar replaces
        /// its point instead of adding volume twice.
        /// </summary>
        private void UpdateVwapBands(int barIdx)
        {
            if (!enableVwapFilter && !showVwap)
            {
                ResetVwapBands(barIdx);
                return;
            }

            IndicatorCandle candle = GetCandle(barIdx);
            DateTime sessionTime = ConvertToSessionTime(candle.Time);

            // Unparseable session settings fall back to 21:30 for the start and 04:00 for the end.
            if (!TryParseSessionTime(vwapSessionStart, out TimeSpan sessionStart))
                sessionStart = new TimeSpan(21, 30, 0);

            if (!TryParseSessionTime(vwapSessionEnd, out TimeSpan sessionEnd))
                sessionEnd = new TimeSpan(4, 0, 0);

            int segmentId = GetTradingDayKey(sessionTime, sessionStart, sessionEnd);
            // A negative key from GetTradingDayKey is treated as outside the session, and the bar
            // gets zeroed bands.
            if (segmentId < 0)
            {
                ResetVwapBands(barIdx);
                return;
            }

            // A new segment discards all accumulated points, which restarts the VWAP at the
            // session boundary.
            if (segmentId != vwapSegmentId)
            {
                vwapPoints.Clear();
                vwapSegmentId = segmentId;
            }

            PruneVolumeSegments(segmentId);

            decimal volume = Math.Max(decimal.Zero, candle.Volume);
            // Bars with zero volume add no point but still receive bands computed from the
            // existing points.
            if (volume > decimal.Zero)
            {
                // Example: High 102, Low 98 and Close 101 give a typical price of 301 / 3 ≈
                // 100.33.
                decimal typicalPrice = (candle.High + candle.Low + candle.Close) / 3m;
                vwapPoints[barIdx] = new BarCache
                {
                    SegmentId = segmentId,
                    TypicalPrice = typicalPrice,
                    Volume = volume
                };
            }

            if (vwapPoints.Count == 0)
            {
                ResetVwapBands(barIdx);
                return;
            }

            decimal totalWeight = decimal.Zero;
            decimal weightedSum = decimal.Zero;
            // Only points tagged with the current segment contribute to the weight and the
            // weighted sum.
            foreach (var point in vwapPoints.Values)
            {
                if (point.SegmentId != segmentId)
                    continue;

                totalWeight += point.Volume;
                weightedSum += point.TypicalPrice * point.Volume;
            }

            if (totalWeight <= decimal.Zero)
            {
                ResetVwapBands(barIdx);
                return;
            }

            decimal vwapBasis = weightedSum / totalWeight;
            decimal weightedVariance = decimal.Zero;
            foreach (var point in vwapPoints.Values)
            {
                if (point.SegmentId != segmentId)
                    continue;

                decimal diff = point.TypicalPrice - vwapBasis;
                weightedVariance += point.Volume * diff * diff;
            }

            // The square root is taken in double because decimal has none, and a NaN or infinite
            // result becomes 0. Example: equal volumes at 100 and 102 give a basis of 101,
            // variance 1 and std dev 1.
            double vwapStdDev = Math.Sqrt((double)(weightedVariance / totalWeight));
            if (double.IsNaN(vwapStdDev) || double.IsInfinity(vwapStdDev))
                vwapStdDev = 0d;

            decimal vwapStdDevDecimal = (decimal)vwapStdDev;

            // Each band is the basis plus or minus a multiplier × std dev, using strictly
            // increasing multipliers.
            ComputeBandMultipliers(out decimal std1Value, out decimal std2Value, out decimal std3Value);

            vwapSeries[barIdx] = vwapBasis;
            vwapStdDevSeries[barIdx] = vwapStdDevDecimal;
            vwapUpper1Series[barIdx] = vwapBasis + std1Value * vwapStdDevDecimal;
            vwapUpper2Series[barIdx] = vwapBasis + std2Value * vwapStdDevDecimal;
            vwapUpper3Series[barIdx] = vwapBasis + std3Value * vwapStdDevDecimal;
            vwapLower1Series[barIdx] = vwapBasis - std1Value * vwapStdDevDecimal;
            vwapLower2Series[barIdx] = vwapBasis - std2Value * vwapStdDevDecimal;
            vwapLower3Series[barIdx] = vwapBasis - std3Value * vwapStdDevDecimal;
        }

        /// <summary>
        /// Runs only when 5000 or more points are held, and then removes every point outside the
        /// current segment.
        /// </summary>
        private void PruneVolumeSegments(int segmentId)
        {
            if (vwapPoints.Count < 5000)
                return;

            foreach (int key in vwapPoints.Where(kvp => kvp.Value.SegmentId != segmentId).Select(kvp => kvp.Key).ToList())
                vwapPoints.Remove(key);
        }

        private void ResetVwapBands(int barIdx)
        {
            vwapSeries[barIdx] = 0;
            vwapStdDevSeries[barIdx] = 0;
            vwapUpper1Series[barIdx] = 0;
            vwapUpper2Series[barIdx] = 0;
            vwapUpper3Series[barIdx] = 0;
            vwapLower1Series[barIdx] = 0;
            vwapLower2Series[barIdx] = 0;
            vwapLower3Series[barIdx] = 0;
        }

        /// <summary>
        /// Sorts the three configured levels so band order does not depend on input order, then
        /// forces them positive and strictly increasing in 0.01 steps. Example: inputs 2, 0, 2 sort
        /// to 0, 2, 2 and become 0.01, 2, 2.01.
        /// </summary>
        private void ComputeBandMultipliers(out decimal std1Value, out decimal std2Value, out decimal std3Value)
        {
            decimal[] sorted = { vwapStdLevel1, vwapStdLevel2, vwapStdLevel3 };
            Array.Sort(sorted);

            std1Value = sorted[0] <= 0m ? 0.01m : sorted[0];
            std2Value = sorted[1] <= std1Value ? std1Value + 0.01m : sorted[1];
            std3Value = sorted[2] <= std2Value ? std2Value + 0.01m : sorted[2];
        }

        private void UpdateBandVisibility()
        {
            // The bands are shown only when showVwap is on and the equity curve is not in NewPanel
            // mode. The std dev series is always hidden, although its values are still written.
            bool showBands = showVwap && equityCurveDisplay != EquityCurveDisplayMode.NewPanel;

            vwapSeries.IsHidden = !showBands;
            vwapUpper1Series.IsHidden = vwapUpper2Series.IsHidden = vwapUpper3Series.IsHidden = !showBands;
            vwapLower1Series.IsHidden = vwapLower2Series.IsHidden = vwapLower3Series.IsHidden = !showBands;
            vwapStdDevSeries.IsHidden = true;
        }
    }
}
