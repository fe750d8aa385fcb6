/*
 * Closes the single simulated trade held in activeTrade and books its result. On each bar,
 * ProcessBarExits or ProcessBarExitsWithPolicy checks in turn the session window, the timeout, the
 * reversal-candle count, the stop loss and the take profit. A trade is closed through ExitAtPrice,
 * or through RecordExit, which also books fill-based P&L, fees and slippage. Both exit methods
 * pass the result through the same fixed chain of trackers: daily loss halt, win and loss streaks,
 * martingale debt, drawdown runs, equity doublings, outcome tallies, per-side tallies and the
 * trade's annotation row; ExitAtPrice then clears activeTrade. The file also parses session
 * windows, resets daily state, and applies volume, delta, VWAP-zone, stacked-imbalance and
 * absorption tests that decide whether longs or shorts are allowed, using per-bar footprint levels
 * cached in signalsByBar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ATAS.Indicators
{
    public partial class SollaRex : Indicator
    {
        /// <summary>
        /// Counts consecutive bars that close against the trade: a bearish bar for a Buy, a bullish
        /// bar for a Sell. Any other bar, including one where Close equals Open, resets the count
        /// to zero, so the count is a run and not a total. For a Buy, the closes red, red, green,
        /// red give 1, 2, 0, 1.
        /// </summary>
        private void UpdateReversalCount(int bar)
        {
            if (activeTrade == null)
                return;

            // Guards against counting the same bar twice; the caller marks LastProcessedBar once
            // both updates have run.
            if (activeTrade.LastProcessedBar >= bar)
                return;

            var candle = GetCandle(bar);

            bool reversal =
                activeTrade.Direction == TradeDirection.Buy
                ? candle.Close < candle.Open
                : candle.Close > candle.Open;

            if (reversal)
            {
                activeTrade.ReversalCount++;
            }
            else
            {
                activeTrade.ReversalCount = 0;
            }
        }

        /// <summary>
        /// Works out the model result in whole ticks per lot from EntryPrice to exitPrice, with the
        /// sign flipped for sells so that a gain is positive. It multiplies by the lots and
        /// pricePerTick, adds the amount to simNetUsd, runs the tracker chain and clears
        /// activeTrade. If RoundToTicks gives 2 ticks per lot, 2 lots make 4 ticks, and at a
        /// pricePerTick of 12.5 totalChange is 50.
        /// </summary>
        private void ExitAtPrice(int exitBar, decimal exitPrice, ExitReason reason)
        {
            if (activeTrade == null) return;

            var entryPrice = activeTrade.EntryPrice;
            var tickSize = GetTickSize();
            int ticksPerLot = activeTrade.Direction == TradeDirection.Buy
                ? RoundToTicks(exitPrice - entryPrice, tickSize)
                : RoundToTicks(entryPrice - exitPrice, tickSize);

            // A trade whose Lots is zero or negative is still booked as one lot, both in its P&L
            // and in the totalLots and peakLots counters.
            var realizedLots = Math.Max(1, activeTrade.Lots);
            var totalTicks = ticksPerLot * realizedLots;
            totalLots += realizedLots;

            if (realizedLots > peakLots)
                peakLots = realizedLots;

            var totalChange = totalTicks * pricePerTick;

            // simNetUsd must include this trade before the trackers run. TrackDoublingMilestones
            // reads the new equity, and TrackDrawdownRun subtracts totalChange back out to find
            // the equity before the trade.
            simNetUsd += totalChange;

            // RecordTradeStatistics and FinalizeTradeAnnotation read SameBarExit, so the flag must
            // be set before they run.
            if (exitBar == activeTrade.EntryBar)
                activeTrade.SameBarExit = true;

            // TrackDrawdownRun reads lossRun right after UpdateStreaks has changed it, so
            // these two calls must keep this order.
            TrackDailyLoss(totalChange);
            UpdateStreaks(reason);
            // UpdateMartingale also reports wins and losses through RecordTradeOutcome, whatever
            // the sizing mode.
            UpdateMartingale(reason, totalChange);
            TrackDrawdownRun(reason, totalChange);
            TrackDoublingMilestones(exitBar);
            // TallyTradeOutcome must come before FinalizeTradeAnnotation, which copies
            // sumWinTicks, sumLossTicks, winCount and lossCount into the row as totals after this
            // trade.
            TallyTradeOutcome(reason, ticksPerLot, totalTicks, totalChange);
            // A null netChange leaves fillPnlSum and fillTradeCount untouched, because this path
            // has no broker fill figures.
            RecordTradeStatistics(ticksPerLot, totalChange, null);
            TallySideOutcome(activeTrade.Direction, reason, ticksPerLot);
            FinalizeTradeAnnotation(
                exitBar,
                reason,
                ticksPerLot,
                totalTicks,
                totalChange);

            // activeTrade is cleared only after the chain, because every tracker above that reads
            // it returns early or fails once it is null.
            activeTrade = null;
        }


        /// <summary>
        /// Books the same model P&amp;L and runs the same tracker chain as ExitAtPrice, and also
        /// adds fill-based P&amp;L, round-trip commission and slippage. It leaves activeTrade set.
        /// The ExitStatsRecorded flag turns any later call for the same trade into a no-op, so the
        /// statistics are counted once.
        /// </summary>
        private void RecordExit(int exitBar, decimal exitPrice, ExitReason reason)
        {
            if (activeTrade == null) return;

            if (activeTrade.ExitStatsRecorded)
                return;
            activeTrade.ExitStatsRecorded = true;

            // ActualExitPrice is filled in only when no positive value is already stored, so a
            // stored value is kept. ComputeRealizedPnl and FinalizeTradeAnnotation then read it.
            if (activeTrade.ActualExitPrice <= 0)
                activeTrade.ActualExitPrice = exitPrice;

            var entryPrice = activeTrade.EntryPrice;
            var tickSize = GetTickSize();
            int ticksPerLot = activeTrade.Direction == TradeDirection.Buy
                ? RoundToTicks(exitPrice - entryPrice, tickSize)
                : RoundToTicks(entryPrice - exitPrice, tickSize);

            var realizedLots = Math.Max(1, activeTrade.Lots);
            var totalTicks = ticksPerLot * realizedLots;
            totalLots += realizedLots;

            if (realizedLots > peakLots)
                peakLots = realizedLots;

            var totalChange = totalTicks * pricePerTick;

            simNetUsd += totalChange;

            var realizedPnl = ComputeRealizedPnl(exitPrice);
            // Commission uses ActualFilledLots when it is positive and otherwise Lots, with a
            // floor of one lot.
            var commission = CommissionForLots(Math.Max(1, activeTrade.ActualFilledLots > 0 ? activeTrade.ActualFilledLots : activeTrade.Lots));

            fillNetUsd += realizedPnl;
            feesUsd += commission;
            // slippageUsd adds the fill P&L minus the model P&L; fees stay out of it. With a model
            // result of +50 and a fill result of +37.5, it adds -12.5.
            slippageUsd += realizedPnl - totalChange;

            if (exitBar == activeTrade.EntryBar)
                activeTrade.SameBarExit = true;

            TrackDailyLoss(totalChange);
            UpdateStreaks(reason);
            UpdateMartingale(reason, totalChange);
            TrackDrawdownRun(reason, totalChange);
            TrackDoublingMilestones(exitBar);
            TallyTradeOutcome(reason, ticksPerLot, totalTicks, totalChange);
            // The value passed here is the fill P&L after commission, so fillPnlSum accumulates
            // net results.
            RecordTradeStatistics(ticksPerLot, totalChange, realizedPnl - commission);
            TallySideOutcome(activeTrade.Direction, reason, ticksPerLot);
            FinalizeTradeAnnotation(exitBar, reason, ticksPerLot, totalTicks, totalChange);
        }

        /// <summary>
        /// Wraps ExitAtPrice for the bar-driven virtual path. After closing the trade, it passes a
        /// marker with the order label and reason to TouchUtcClock and sets the trade state. It
        /// clears the card flag and entryLockUntilUtc, then asks for a redraw. isHalted is read
        /// after ExitAtPrice, so a halt set by this trade's own loss through TrackDailyLoss passes
        /// HaltReason.DailyMaxLoss.
        /// </summary>
        private void ExitVirtualWithReason(int exitBar, decimal exitPrice, ExitReason reason,
                                           string order)
        {
            if (activeTrade == null) return;

            ExitAtPrice(exitBar, exitPrice, reason);
            TouchUtcClock($"VIRTUAL_EXIT | Reason={order} | Type={reason}");
            SetTradeState(isHalted ? HaltReason.DailyMaxLoss : HaltReason.None, order);
            isCardActive = false;
            entryLockUntilUtc = DateTime.MinValue;
            RedrawIfPossible();
        }

        /// <summary>
        /// Each input falls back along a chain. The entry uses the average fill, then the single
        /// fill, then the model EntryPrice. The exit uses the average fill, then ActualExitPrice,
        /// then the exitPrice argument. The lots use ExitFilledQty, then ActualFilledLots, then
        /// Lots, with a floor of 1. It returns 0 when there is no trade or when pricePerTick or the
        /// tick size is not positive. For a Sell filled at 4500.25 and exited at 4499.75, 2 ticks
        /// on 3 lots at 12.5 gives 75.
        /// </summary>
        private decimal ComputeRealizedPnl(decimal exitPrice)
        {
            if (activeTrade == null || pricePerTick <= 0m) return 0m;

            var tickSize = GetTickSize();
            if (tickSize <= 0m) return 0m;

            var entryFill = activeTrade.ActualEntryAvgPrice > 0m
                ? activeTrade.ActualEntryAvgPrice
                : activeTrade.ActualEntryPrice > 0m ? activeTrade.ActualEntryPrice : activeTrade.EntryPrice;
            var exitFill = activeTrade.ActualExitAvgPrice > 0m
                ? activeTrade.ActualExitAvgPrice
                : activeTrade.ActualExitPrice > 0m ? activeTrade.ActualExitPrice : exitPrice;
            var filledLots = Math.Max(1, activeTrade.ExitFilledQty > 0
                ? activeTrade.ExitFilledQty
                : activeTrade.ActualFilledLots > 0 ? activeTrade.ActualFilledLots : activeTrade.Lots);

            var ticksPerLot = activeTrade.Direction == TradeDirection.Buy
                ? RoundToTicks(exitFill - entryFill, tickSize)
                : RoundToTicks(entryFill - exitFill, tickSize);

            return ticksPerLot * filledLots * pricePerTick;
        }

        /// <summary>
        /// Round-trip cost: per-contract commission plus exchange fee, charged on both sides. Lots
        /// are floored at 1. For 2 lots at 0.5 plus 1.2 per side, the cost is 2 × 2 × 1.7 = 6.8.
        /// </summary>
        private decimal CommissionForLots(int lots)
        {
            return Math.Max(1, lots) * 2m * (commissionPerContractPerSideUsd + exchangeFeesPerContractPerSideUsd);
        }

        /// <summary>
        /// Take profit, candle and trailing exits count as wins, stop loss counts as a loss, and
        /// anything else resets both runs. endedLossRun keeps the loss run that just ended, so a win
        /// after three stops leaves 3.
        /// </summary>
        private void UpdateStreaks(ExitReason reason)
        {
            if (reason == ExitReason.TakeProfit || reason == ExitReason.CandleExit || reason == ExitReason.Trailing)
            {
                endedLossRun = lossRun;
                winRun++;
                lossRun = 0;

                if (winRun > maxWinStreak)
                    maxWinStreak = winRun;
            }
            else if (reason == ExitReason.StopLoss)
            {
                endedLossRun = 0;
                lossRun++;
                winRun = 0;

                if (lossRun > maxLossStreak)
                    maxLossStreak = lossRun;
            }
            else
            {
                // A neutral exit ends any loss run the same way a win does: its length is kept in
                // endedLossRun and lossRun drops to 0, so TrackDrawdownRun closes the run on this
                // exit.
                endedLossRun = lossRun;
                winRun = 0;
                lossRun = 0;
            }
        }

        /// <summary>
        /// In martingale mode, money lost on stop losses accumulates in martingaleDebt until any
        /// win resets it to zero; break-even and time exits leave it unchanged.
        /// </summary>
        private void UpdateMartingale(ExitReason reason, decimal totalChange)
        {
            var isWin = reason == ExitReason.TakeProfit || reason == ExitReason.CandleExit || reason == ExitReason.Trailing;
            var isLoss = reason == ExitReason.StopLoss;

            // Wins and stop losses are reported before the sizing-mode check, so
            // RecordTradeOutcome receives them in every mode; neutral exits are not reported.
            if (isWin)
                RecordTradeOutcome(true);

            if (isLoss)
                RecordTradeOutcome(false);

            if (sizingMode != SizingMode.Martingale)
                return;

            if (isWin)
            {
                martingaleDebt = 0m;
                return;
            }

            // A stop loss whose change is zero or positive, such as a stop moved beyond entry,
            // adds nothing to the debt.
            if (isLoss && totalChange < 0m)
                martingaleDebt += -totalChange;
        }

        /// <summary>
        /// Adds the losses of consecutive stop-loss exits to drawdownRunLoss. The run closes on the
        /// first later exit that leaves lossRun at 0. At that point it counts the run, adds to the
        /// histogram under the run's length, and updates maxDrawdownPct. With a base of 10000,
        /// losses of 300 and 200 followed by a win give 500, which is 5%, and add one to histogram
        /// key 2.
        /// </summary>
        private void TrackDrawdownRun(ExitReason reason, decimal totalChange)
        {
            if (reason == ExitReason.StopLoss && totalChange < 0m)
            {
                // On the first stop loss of a run, the base is the equity before this trade, since
                // simNetUsd already includes this loss, e.g. 10000 + (−300 − −300) = 10000.
                if (lossRun == 1)
                {
                    drawdownBaseEquity = (initialCapital > 0m ? initialCapital : 0m) + (simNetUsd - totalChange);
                    drawdownRunLoss = 0m;
                }

                drawdownRunLoss += -totalChange;
                return;
            }

            // lossRun is 0 here only after a non-stop exit, and drawdownRunLoss is positive only
            // if that run lost money, so a plain win streak records nothing.
            if (lossRun == 0 && drawdownRunLoss > 0m)
            {
                drawdownRunCount++;

                // The key is at least 1, so a closed run always lands in a valid bucket even if
                // endedLossRun is 0.
                var runLength = Math.Max(1, endedLossRun);
                lossRunHistogram[runLength] = lossRunHistogram.TryGetValue(runLength, out var count) ? count + 1 : 1;

                // The percentage is skipped when the base is not positive, which happens when
                // initialCapital is 0 and pre-run net results were zero or negative.
                if (drawdownBaseEquity > 0m)
                {
                    var drawdownPercent = 100m * drawdownRunLoss / drawdownBaseEquity;
                    if (drawdownPercent > maxDrawdownPct)
                        maxDrawdownPct = drawdownPercent;
                }

                // Both values are cleared so the next run starts from the equity at its own first
                // stop.
                drawdownBaseEquity = drawdownRunLoss = 0m;
            }
        }

        /// <summary>
        /// The next target is initialCapital × 2^(doublingCount + 1), so with 5000 of capital the
        /// milestones fall at 10000, then 20000, then 40000. Each call records at most one
        /// milestone, even if equity has jumped past several; later calls catch up one at a time.
        /// </summary>
        private void TrackDoublingMilestones(int bar)
        {
            if (initialCapital <= 0m)
                return;

            var equity = initialCapital + simNetUsd;
            var target = initialCapital * (decimal)Math.Pow(2d, doublingCount + 1);

            if (equity >= target)
            {
                doublingCount++;
                doublingTimes.Add(ConvertToSessionTime(GetCandle(bar).Time));
                doublingBars.Add(bar);
            }
        }

        /// <summary>
        /// Only losses add to dailyLoss, and wins do not offset them. With a limit of 500, losses
        /// of 300 and 250 halt trading even if a 400 win came between them. A limit of 0 or less
        /// never halts. Each loss at or over the limit sets the halt and passes the message to
        /// ValidateLicense and a marker to TouchUtcClock again.
        /// </summary>
        private void TrackDailyLoss(decimal totalChange)
        {
            if (totalChange >= 0)
                return;

            dailyLoss += -totalChange;

            if (dailyMaxLoss > 0m && dailyLoss >= dailyMaxLoss)
            {
                isHalted = true;
                ValidateLicense(
                    $"⚠\uFE0F Sim daily loss limit ${dailyMaxLoss:F0} reached.");
                TouchUtcClock("SIM_HALTED | Daily Max Loss");
            }
        }

        /// <summary>
        /// Applies the same daily limit to realized losses plus the open trade's loss at this bar's
        /// Close. It returns early when the limit is off or trading is already halted, so it
        /// triggers once per halt. With 350 realized, 200 open and a limit of 500, it halts at 550.
        /// </summary>
        private void CheckDailyLossUnrealized(int bar)
        {
            if (dailyMaxLoss <= 0m || isHalted)
                return;

            var projected = dailyLoss + UnrealizedLossUsd(bar);
            if (projected < dailyMaxLoss)
                return;

            isHalted = true;
            ValidateLicense(
                $"⚠\uFE0F Sim daily loss limit ${dailyMaxLoss:F0} reached incl. unrealized.");
            TouchUtcClock(
                "SIM_HALTED | Daily Max Loss incl unrealized");
        }

        /// <summary>
        /// Values the open trade at the candle Close against the model EntryPrice and returns only
        /// the size of a loss; an open profit returns 0.
        /// </summary>
        private decimal UnrealizedLossUsd(int bar)
        {
            if (activeTrade == null || pricePerTick <= 0) return 0m;

            var tickSize = GetTickSize();
            if (tickSize <= 0) return 0m;

            var currentPrice = GetCandle(bar).Close;
            var ticksPerLot = activeTrade.Direction == TradeDirection.Buy
                ? RoundToTicks(currentPrice - activeTrade.EntryPrice, tickSize)
                : RoundToTicks(activeTrade.EntryPrice - currentPrice, tickSize);
            var unrealizedTotal = ticksPerLot * Math.Max(1, activeTrade.Lots) * pricePerTick;

            return unrealizedTotal < 0m ? -unrealizedTotal : 0m;
        }

        /// <summary>
        /// Splits outcomes by direction. A win counts only when ticksPerLot is positive and a loss
        /// only when it is negative, so a trailing exit at entry or a stop above entry lands in
        /// neither side. Loss ticks are stored as negative sums.
        /// </summary>
        private void TallySideOutcome(TradeDirection dir, ExitReason reason, int ticksPerLot)
        {
            var isWin = reason == ExitReason.TakeProfit || reason == ExitReason.CandleExit || reason == ExitReason.Trailing;
            var isLoss = reason == ExitReason.StopLoss;

            if (dir == TradeDirection.Buy)
            {
                if (isWin && ticksPerLot > 0)
                {
                    longWins++;
                    longWinTicks += ticksPerLot;
                }

                if (isLoss && ticksPerLot < 0)
                {
                    longLosses++;
                    longLossTicks += ticksPerLot;
                }
            }
            else
            {
                if (isWin && ticksPerLot > 0)
                {
                    shortWins++;
                    shortWinTicks += ticksPerLot;
                }

                if (isLoss && ticksPerLot < 0)
                {
                    shortLosses++;
                    shortLossTicks += ticksPerLot;
                }
            }
        }

        /// <summary>
        /// Model ticks are always added. The fill sums change only when netChange is supplied,
        /// which is the RecordExit path. Trades are split into same-bar exits and other exits.
        /// Giveback is MFE minus the positive part of the result, floored at 0: with MFE 10, an
        /// exit at +6 gives 4 and an exit at -3 gives 10.
        /// </summary>
        private void RecordTradeStatistics(int ticksPerLot, decimal totalChange, decimal? netChange)
        {
            if (activeTrade == null) return;

            modelTicksSum += ticksPerLot;
            modelTradeCount++;

            if (netChange.HasValue)
            {
                fillPnlSum += netChange.Value;
                fillTradeCount++;
            }

            if (activeTrade.SameBarExit)
            {
                ambiguousTicksSum += ticksPerLot;
                ambiguousTradeCount++;
            }
            else
            {
                exAmbiguousTicksSum += ticksPerLot;
                exAmbiguousTradeCount++;
            }

            activeTrade.GivebackTicks = Math.Max(0, activeTrade.MfeTicks - Math.Max(0, ticksPerLot));
            sumMfeTicks += activeTrade.MfeTicks;
            sumMaeTicks += activeTrade.MaeTicks;
            sumGivebackTicks += activeTrade.GivebackTicks;
            excursionTradeCount++;
        }

        /// <summary>
        /// Every call puts the trade in exactly one bucket: win, loss, BreakEven, or, for any other
        /// reason, timeout. netTicks adds the total ticks of every exit. The win and loss tick sums
        /// only take results whose sign matches the outcome.
        /// </summary>
        private void TallyTradeOutcome(ExitReason reason, int ticksPerLot, int totalTicks, decimal totalChange)
        {
            tradeCount++;
            netTicks += totalTicks;

            var isWin = reason == ExitReason.TakeProfit || reason == ExitReason.CandleExit || reason == ExitReason.Trailing;
            var isLoss = reason == ExitReason.StopLoss;

            if (isWin && ticksPerLot > 0)
                sumWinTicks += ticksPerLot;

            if (isLoss && ticksPerLot < 0)
                sumLossTicks += ticksPerLot;

            if (isWin)
            {
                winCount++;
                return;
            }

            if (isLoss)
            {
                lossCount++;
                return;
            }

            if (reason == ExitReason.BreakEven)
            {
                breakEvenCount++;
                return;
            }

            timeoutCount++;
        }

        /// <summary>
        /// Returns expectancy in ticks, win rate in percent, average win, average loss and the
        /// number of decided trades, or all zeros when there are none. Loss ticks arrive as
        /// negative sums, so the average loss is negative. With 6 wins totalling 60 and 4 losses
        /// totalling -40: the rate is 0.6, the averages are 10 and -10, the expectancy is 6 - 4 =
        /// 2, and the total is 10.
        /// </summary>
        private (decimal, decimal, decimal, decimal, int) ComputeWinRateMetrics(int wins, int losses, long winTicks, long lossTicks)
        {
            var total = wins + losses;
            if (total == 0)
                return (0m, 0m, 0m, 0m, 0);

            var winRate = (decimal)wins / total;
            var averageWin = wins > 0 ? (decimal)winTicks / wins : 0m;
            var averageLoss = losses > 0 ? (decimal)lossTicks / losses : 0m;

            return (winRate * averageWin + (1m - winRate) * averageLoss, winRate * 100m, averageWin, averageLoss, total);
        }

        /// <summary>
        /// Uses completedEvents when live ordering is enabled and liveCards otherwise. It scans
        /// newest first for a row with the trade's EntryBar and no ExitBar. Only the first match is
        /// filled in; rows that are already closed are skipped, and if nothing matches no row
        /// changes.
        /// </summary>
        private void FinalizeTradeAnnotation(
            int exitBar,
            ExitReason reason,
            int ticksPerLot,
            int totalTicks,
            decimal totalChange)
        {
            var trade = activeTrade;
            if (trade == null)
                return;

            var rows = IsLiveOrderingEnabled()
                ? completedEvents
                : liveCards;

            for (var idx = rows.Count - 1; idx >= 0; idx--)
            {
                var item = rows[idx];
                if (item.EntryBar != trade.EntryBar)
                    continue;

                if (item.ExitBar.HasValue)
                    continue;

                item.ExitBar = exitBar;
                item.ExitTime = GetCandle(exitBar).Time;
                item.ExitType = reason;
                item.Status = AnnotationStatus.Closed;
                item.IsClosed = true;
                // A row counts as an ambiguous fill when the trade was flagged SameBarExit or when
                // the exit bar equals the entry bar.
                item.IsAmbiguousFill = trade.SameBarExit || exitBar == trade.EntryBar;
                item.ProfitLossTicksPerLot = ticksPerLot;
                item.ProfitLossTicksTotal = totalTicks;
                item.DollarProfit = totalChange;

                // The row's USD figures use ActualExitPrice when one is stored and otherwise the
                // exit bar's Close. This can differ from the exit price that produced
                // DollarProfit.
                var actualExit = trade.ActualExitPrice > 0m ? trade.ActualExitPrice : GetCandle(exitBar).Close;
                var tickSize = GetTickSize();
                // The model entry is the row's PredictedEntryPrice when present, otherwise the
                // trade's EntryPrice. The actual entry uses ActualEntryPrice when positive.
                var modelEntry = item.PredictedEntryPrice ?? trade.EntryPrice;
                var actualEntry = trade.ActualEntryPrice > 0m ? trade.ActualEntryPrice : trade.EntryPrice;
                var modelTicks = trade.Direction == TradeDirection.Buy
                    ? RoundToTicks(actualExit - modelEntry, tickSize)
                    : RoundToTicks(modelEntry - actualExit, tickSize);
                var actualTicks = trade.Direction == TradeDirection.Buy
                    ? RoundToTicks(actualExit - actualEntry, tickSize)
                    : RoundToTicks(actualEntry - actualExit, tickSize);
                var lots = Math.Max(1, trade.ActualFilledLots > 0 ? trade.ActualFilledLots : trade.Lots);

                item.ModelPnLUsd = modelTicks * pricePerTick * lots;
                // Only rows with a Live source get a fill P&L and commission. For other rows
                // FillPnLUsd is null, which makes the lifted subtraction for SlippageUsd null as
                // well, and commission is 0.
                item.FillPnLUsd = item.Source == AnnotationSource.Live
                    ? modelTicks * 0m + actualTicks * pricePerTick * lots
                    : null;
                item.SlippageUsd = item.FillPnLUsd - item.ModelPnLUsd;
                item.CommissionUsd = item.Source == AnnotationSource.Live
                    ? CommissionForLots(lots)
                    : 0m;

                item.MfeTicks = trade.MfeTicks;
                item.MaeTicks = trade.MaeTicks;
                item.GivebackTicks = trade.GivebackTicks;
                // The share of the best excursion that was kept: with MFE 8 and an exit at +6 it
                // is 75; a losing exit gives 0.
                item.MfeCapturePct = trade.MfeTicks > 0
                    ? 100m * Math.Max(0, ticksPerLot) / trade.MfeTicks
                    : 0m;

                // These are totals after this trade, because TallyTradeOutcome has already run.
                // WinRateAfter is a fraction from 0 to 1, counted over wins and losses only.
                item.SumWinTicksAfter = sumWinTicks;
                item.SumLossTicksAfter = sumLossTicks;
                var completedCount = winCount + lossCount;
                item.WinRateAfter = completedCount > 0
                    ? (decimal)winCount / completedCount
                    : 0m;

                return;
            }
        }

        /// <summary>
        /// Rebuilds the list of session windows, stored in recordedTrades, from the three
        /// configurable slots. Disabled slots and slots with unparsable times are left out. If none
        /// remain, IsInTradingSession treats every time as inside a session.
        /// </summary>
        private void ResetSessions()
        {
            recordedTrades.Clear();
            AddSession(session1Enabled, session1Start, session1End);
            AddSession(session2Enabled, session2Start, session2End);
            AddSession(session3Enabled, session3Start, session3End);
        }

        private void AddSession(bool enabled, string start, string end)
        {
            if (!enabled)
                return;

            if (!TryParseSessionTime(start, out var startTime) || !TryParseSessionTime(end, out var endTime))
                return;

            recordedTrades.Add(new OrderRecord
            {
                Start = startTime,
                End = endTime,
                Enabled = true
            });
        }

        /// <summary>
        /// Converts the time to session time of day and tests each window as Start inclusive, End
        /// exclusive. When Start is not before End the window wraps midnight: 22:00 to 02:00
        /// accepts 23:00 and 01:00 and rejects 03:00. Equal start and end accept every time.
        /// </summary>
        private bool IsInTradingSession(DateTime time)
        {
            if (recordedTrades.Count == 0)
                return true;

            var timeOfDay = ConvertToSessionTime(time).TimeOfDay;

            foreach (var session in recordedTrades)
            {
                if (session.Start < session.End)
                {
                    if (timeOfDay >= session.Start && timeOfDay < session.End)
                        return true;

                    continue;
                }

                if (timeOfDay >= session.Start || timeOfDay < session.End)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// dayStartBar holds the first bar of the current session day, and the daily loss state
        /// resets when a later bar falls on a new date.
        /// </summary>
        private void ResetDailyState(int bar)
        {
            if (bar == 0)
            {
                dayStartBar = 0;
                return;
            }

            var dayStart = ConvertToSessionTime(GetCandle(dayStartBar).Time);
            // Resets on the first bar whose session-time date is later than that of dayStartBar.
            // The comparison uses the date only, so a session that crosses midnight resets at
            // midnight.
            if (ConvertToSessionTime(GetCandle(bar).Time).Date > dayStart.Date)
            {
                dailyLoss = 0m;
                // Lifting the halt lets TrackDailyLoss and CheckDailyLossUnrealized trigger again
                // on the new day.
                isHalted = false;
                isExpectancyValid = false;
                dayStartBar = bar;
            }
        }

        /// <summary>
        /// Checks the last five candles. The volume gate comes first: the sum must be greater than
        /// minTotalVolume, and when it fails the method returns false with both flags still true,
        /// so callers must use the return value. Delta then blocks longs below the long threshold
        /// and shorts above the short threshold. With deltas summing to 100, a long minimum of 200
        /// and a short maximum of 150, only shorts remain. The VWAP and footprint filters can then
        /// only remove sides.
        /// </summary>
        private bool EvaluateDeltaFilters(int bar, IndicatorCandle candle1, IndicatorCandle candle2, IndicatorCandle candle3,
                                          IndicatorCandle candle4, IndicatorCandle candle5, out bool allowLong, out bool allowShort)
        {
            allowLong = allowShort = true;

            var volumeSum = candle1.Volume + candle2.Volume + candle3.Volume + candle4.Volume + candle5.Volume;
            if (enableVolumeFilter && minTotalVolume > 0m && volumeSum <= minTotalVolume)
                return false;

            var deltaSum = candle1.Delta + candle2.Delta + candle3.Delta + candle4.Delta + candle5.Delta;

            if (enableDeltaLongFilter && deltaSum < deltaLongMinThreshold)
                allowLong = false;

            if (enableDeltaShortFilter && deltaSum > deltaShortMaxThreshold)
                allowShort = false;

            if (!allowLong && !allowShort)
                return false;

            ApplyProfileFilter(bar, ref allowLong, ref allowShort);

            // The footprint filter is skipped only when the fast footprint retry is on and live
            // ordering is enabled; otherwise it runs.
            if (!EffectiveEnableFastFootprintRetry || !IsLiveOrderingEnabled())
                ApplyFootprintFilter(bar, candle1, candle2, candle3, candle4, candle5, ref allowLong, ref allowShort);

            return allowLong || allowShort;
        }

        /// <summary>
        /// Measures the Close's distance from VWAP in standard deviations and tests zones from the
        /// inner one outward, each widened by the tolerance. The first matching zone's switches
        /// decide. A switch that is off clears a side, and nothing sets one. With bands 1, 2, 3 and
        /// a tolerance of 0.1: 1.05 falls in the inner plus zone, 1.5 in the plus 1–2 zone, and
        /// -2.5 in the minus 2–3 zone. A distance of exactly 0 falls in the inner plus zone.
        /// </summary>
        private void ApplyProfileFilter(int bar, ref bool allowLong, ref bool allowShort)
        {
            if (!enableVwapFilter)
                return;

            var deviation = vwapStdDevSeries[bar];
            if (deviation <= 0m)
                return;

            var vwap = vwapSeries[bar];
            var distance = (GetCandle(bar).Close - vwap) / deviation;
            var absDistance = Math.Abs(distance);

            ComputeBandMultipliers(out var band1, out var band2, out var band3);
            var tolerance = vwapZoneTolerance;

            if (distance >= 0m && absDistance <= band1 + tolerance)
            {
                if (!vwapPlusInnerLong)
                    allowLong = false;
                if (!vwapPlusInnerShort)
                    allowShort = false;
            }
            else if (distance < 0m && absDistance <= band1 + tolerance)
            {
                if (!vwapMinusInnerLong)
                    allowLong = false;
                if (!vwapMinusInnerShort)
                    allowShort = false;
            }
            else if (distance > 0m && absDistance <= band2 + tolerance)
            {
                if (!vwapPlus12Long)
                    allowLong = false;
                if (!vwapPlus12Short)
                    allowShort = false;
            }
            else if (distance < 0m && absDistance <= band2 + tolerance)
            {
                if (!vwapMinus12Long)
                    allowLong = false;
                if (!vwapMinus12Short)
                    allowShort = false;
            }
            else if (distance > 0m && absDistance <= band3 + tolerance)
            {
                if (!vwapPlus23Long)
                    allowLong = false;
                if (!vwapPlus23Short)
                    allowShort = false;
            }
            else if (distance < 0m && absDistance <= band3 + tolerance)
            {
                if (!vwapMinus23Long)
                    allowLong = false;
                if (!vwapMinus23Short)
                    allowShort = false;
            }
            else if (distance > 0m)
            {
                if (!vwapPlusBeyondLong)
                    allowLong = false;
                if (!vwapPlusBeyondShort)
                    allowShort = false;
            }
            else
            {
                if (!vwapMinusBeyondLong)
                    allowLong = false;
                if (!vwapMinusBeyondShort)
                    allowShort = false;
            }
        }

        /// <summary>
        /// Closes the trade outside the bar loop, at the current bar's Close when that bar is valid
        /// and otherwise at EntryPrice, which gives a zero-tick result. An exception while reading
        /// the candle is swallowed, so the exit still happens at EntryPrice. A negative CurrentBar
        /// is treated as bar 0.
        /// </summary>
        private void ForceVirtualExit(string reason, ExitReason exitReason)
        {
            if (activeTrade == null)
            {
                TouchUtcClock("VIRTUAL_EXIT_IGNORED | no active trade | Reason=" + reason);
                return;
            }

            var bar = CurrentBar > 0 ? CurrentBar : 0;
            var exitPrice = activeTrade.EntryPrice;

            try
            {
                if (IsBarValid(bar)) exitPrice = GetCandle(bar).Close;
            }
            catch { }

            ExitAtPrice(bar, exitPrice, exitReason);

            TouchUtcClock($"VIRTUAL_EXIT | Reason={reason} | Type={exitReason}");
            SetTradeState(isHalted ? HaltReason.DailyMaxLoss : HaltReason.None, reason);

            isCardActive = false;
            entryLockUntilUtc = DateTime.MinValue;
            RedrawIfPossible();
        }

        /// <summary>
        /// Runs the virtual exits in order of precedence: session end at Close, timeout at
        /// EntryPrice, then the trailing and reversal updates, a candle exit at Close, the stop,
        /// and finally the target. The stop is tested before the target, so a bar that touches both
        /// exits at the stop. When liveStatsBrokerFillsOnly is set, a stop or target hit returns
        /// without closing the trade.
        /// </summary>
        private void ProcessBarExits(int bar)
        {
            if (activeTrade == null) return;

            var candle = GetCandle(bar);
            if (!IsInTradingSession(candle.Time))
            {
                ExitVirtualWithReason(bar, candle.Close, ExitReason.TimeExit, "Session End");
                return;
            }

            // The timeout fires when more than maxLookaheadBars bars have passed since entry: with
            // 10 bars and entry at bar 100, it fires at bar 111. The exit is at EntryPrice, so the
            // model result is 0 ticks.
            if (maxLookaheadBars > 0 && bar - activeTrade.EntryBar > maxLookaheadBars)
            {
                ExitVirtualWithReason(bar, activeTrade.EntryPrice, ExitReason.TimeExit, "Timeout");
                return;
            }

            if (exitMode == ExitMode.TrailingStop
                || exitMode == ExitMode.CandleAndTrail)
            {
                UpdateTrailingStop(bar);
            }

            if (exitMode == ExitMode.CandleCount
                || exitMode == ExitMode.CandleAndTrail)
            {
                UpdateReversalCount(bar);
            }

            if (activeTrade == null) return;

            // TSL + candle exit can both be active. Resolve candle exits first so a
            // configured reversal candle is not skipped merely because TSL is also enabled.
            if ((exitMode == ExitMode.CandleCount
                || exitMode == ExitMode.CandleAndTrail)
                && activeTrade.ReversalCount >= reversalCandlesRequired)
            {
                ExitVirtualWithReason(
                    bar,
                    candle.Close,
                    ExitReason.CandleExit,
                    "CandleExit");
                return;
            }

            if (activeTrade.Direction == TradeDirection.Buy)
            {
                // An Open at or through the stop counts as a hit. The exit is still booked at
                // StopLoss, not at the gapped Open.
                if (candle.Open <= activeTrade.StopLoss || candle.Low <= activeTrade.StopLoss)
                {
                    if (!liveStatsBrokerFillsOnly)
                        ExitVirtualWithReason(bar, activeTrade.StopLoss, ClassifyExit(), "StopLoss");
                    return;
                }

                // The fixed target is checked only in plain TrailingStop mode, never in
                // CandleAndTrail.
                if (exitMode == ExitMode.TrailingStop
                    && (candle.Open >= activeTrade.TakeProfit || candle.High >= activeTrade.TakeProfit))
                {
                    if (!liveStatsBrokerFillsOnly)
                        ExitVirtualWithReason(bar, activeTrade.TakeProfit, ExitReason.TakeProfit, "TakeProfit");
                    return;
                }
            }
            else
            {
                if (candle.Open >= activeTrade.StopLoss || candle.High >= activeTrade.StopLoss)
                {
                    if (!liveStatsBrokerFillsOnly)
                        ExitVirtualWithReason(bar, activeTrade.StopLoss, ClassifyExit(), "StopLoss");
                    return;
                }

                if (exitMode == ExitMode.TrailingStop
                    && (candle.Open <= activeTrade.TakeProfit || candle.Low <= activeTrade.TakeProfit))
                {
                    if (!liveStatsBrokerFillsOnly)
                        ExitVirtualWithReason(bar, activeTrade.TakeProfit, ExitReason.TakeProfit, "TakeProfit");
                    return;
                }
            }
        }

        /// <summary>
        /// Follows the same precedence as ProcessBarExits, but closes through ExitAtPrice directly,
        /// with no marker, trade state or redraw. It also resolves a bar that hits both stop and
        /// target through sameBarFillPolicy: IgnoreAmbiguous leaves the trade open,
        /// OptimisticTargetFirst takes the target, and any other policy takes the stop. Session and
        /// timeout exits happen before the bar is marked processed.
        /// </summary>
        private void ProcessBarExitsWithPolicy(int bar)
        {
            if (activeTrade == null)
                return;

            var candle = GetCandle(bar);
            if (!IsInTradingSession(candle.Time))
            {
                ExitAtPrice(bar, candle.Close, ExitReason.TimeExit);
                return;
            }

            if (maxLookaheadBars > 0 && bar - activeTrade.EntryBar > maxLookaheadBars)
            {
                ExitAtPrice(bar, activeTrade.EntryPrice, ExitReason.TimeExit);
                return;
            }

            // Independent exit layers.
            // TSL + candle exit can both be active. Resolve candle exits first so a
            // configured reversal candle is not skipped merely because TSL is also enabled.
            bool trailingEnabled = exitMode == ExitMode.TrailingStop
                                    || exitMode == ExitMode.CandleAndTrail;

            bool candleEnabled = exitMode == ExitMode.CandleCount
                                    || exitMode == ExitMode.CandleAndTrail;

            // The reversal count goes first: UpdateTrailingStop marks the bar processed, and
            // UpdateReversalCount skips a bar already marked.
            if (candleEnabled)
            {
                UpdateReversalCount(bar);
            }

            if (trailingEnabled)
            {
                UpdateTrailingStop(bar);
            }

            if (activeTrade == null)
                return;

            // Marks the bar after both updates, so a bar recalculated on each tick counts once.
            activeTrade.LastProcessedBar = bar;

            if (candleEnabled
                && activeTrade.ReversalCount >= reversalCandlesRequired)
            {
                ExitAtPrice(
                    bar,
                    candle.Close,
                    ExitReason.CandleExit);
                return;
            }

            if (activeTrade.Direction == TradeDirection.Buy)
            {
                bool slHit =
                    candle.Open <= activeTrade.StopLoss ||
                    candle.Low <= activeTrade.StopLoss;

                // The target is tested only in plain TrailingStop mode, so in the other modes a
                // bar that hits the stop is never ambiguous.
                bool tpHit =
                    exitMode == ExitMode.TrailingStop &&
                    (candle.Open >= activeTrade.TakeProfit ||
                        candle.High >= activeTrade.TakeProfit);

                if (slHit && tpHit)
                {
                    // Every call for a bar that hits both increments ambiguousBarCount, whatever
                    // the policy, including when the trade is left open.
                    ambiguousBarCount++;

                    if (sameBarFillPolicy == SameBarFillPolicy.IgnoreAmbiguous)
                        return;

                    if (sameBarFillPolicy
                        == SameBarFillPolicy.OptimisticTargetFirst)
                    {
                        ExitAtPrice(
                            bar,
                            activeTrade.TakeProfit,
                            ExitReason.TakeProfit);
                        return;
                    }

                    ExitAtPrice(
                        bar,
                        activeTrade.StopLoss,
                        ClassifyExitAlt());
                    return;
                }

                if (slHit)
                {
                    ExitAtPrice(
                        bar,
                        activeTrade.StopLoss,
                        ClassifyExitAlt());
                    return;
                }

                if (tpHit)
                {
                    ExitAtPrice(
                        bar,
                        activeTrade.TakeProfit,
                        ExitReason.TakeProfit);
                    return;
                }
            }
            else
            {
                bool slHit =
                    candle.Open >= activeTrade.StopLoss ||
                    candle.High >= activeTrade.StopLoss;

                bool tpHit =
                    exitMode == ExitMode.TrailingStop &&
                    (candle.Open <= activeTrade.TakeProfit ||
                        candle.Low <= activeTrade.TakeProfit);

                if (slHit && tpHit)
                {
                    ambiguousBarCount++;

                    if (sameBarFillPolicy == SameBarFillPolicy.IgnoreAmbiguous)
                        return;

                    if (sameBarFillPolicy
                        == SameBarFillPolicy.OptimisticTargetFirst)
                    {
                        ExitAtPrice(
                            bar,
                            activeTrade.TakeProfit,
                            ExitReason.TakeProfit);
                        return;
                    }

                    ExitAtPrice(
                        bar,
                        activeTrade.StopLoss,
                        ClassifyExitAlt());
                    return;
                }

                if (slHit)
                {
                    ExitAtPrice(
                        bar,
                        activeTrade.StopLoss,
                        ClassifyExitAlt());
                    return;
                }

                if (tpHit)
                {
                    ExitAtPrice(
                        bar,
                        activeTrade.TakeProfit,
                        ExitReason.TakeProfit);
                    return;
                }
            }
        }

        /// <summary>
        /// Uses reflection to find the first of three method names that exists as an instance
        /// method, public or not, and invokes it with no arguments. It stops after the first one
        /// found. Any exception, such as an overloaded name or a method that needs parameters, is
        /// swallowed, so a failed redraw makes no sound.
        /// </summary>
        private void RedrawIfPossible()
        {
            try
            {
                foreach (var methodName in new[] { "RedrawChart", "Redraw", "InvalidateVisual" })
                {
                    var method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (method != null)
                    {
                        method.Invoke(this, null);
                        return;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears the per-bar footprint cache and card history, so the next GetFootprintLevels call
        /// reads levels from the candle again.
        /// </summary>
        private void ResetFootprintCache()
        {
            signalsByBar.Clear();
            cardHistory.Clear();
            SetStatusMessage("FP reset");
            RedrawIfPossible();
        }

        /// <summary>
        /// The cache is cleared before RecalculateValues, so the recalculation does not reuse
        /// levels cached earlier.
        /// </summary>
        private void ResetAndRecalculate()
        {
            ResetFootprintCache();
            RecalculateValues();
        }

        /// <summary>
        /// A blank message clears the status. Line breaks become spaces, and text longer than 36
        /// characters is cut to 33 characters plus "...", keeping the total at 36.
        /// </summary>
        private void SetStatusMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                statusMessage = "";
                return;
            }

            message = message.Replace("\r", " ").Replace("\n", " ");

            const int maxLength = 36;
            if (message.Length > maxLength)
            {
                message = message.Substring(0, maxLength - 3) + "...";
            }

            statusMessage = message;
        }

        /// <summary>
        /// A null value becomes an empty string. Text longer than length is cut to length - 3
        /// characters plus "...", so callers must pass a length of at least 3.
        /// </summary>
        private static string FormatShortText(object value, int length = 32)
        {
            var text = value?.ToString() ?? "";

            text = text.Replace("\r", " ").Replace("\n", " ");

            if (text.Length <= length)
                return text;

            return text.Substring(0, length - 3) + "...";
        }

        /// <summary>
        /// Fits a stats row into the on-chart panel: the key is cut at 20 characters and the value
        /// at 32, each ending in "..." when cut, so a section header keeps its leading dashes.
        /// </summary>
        private static (string Key, string Value) CompactAnalysisLine((string Key, string Value) line)
        {
            return (FormatShortText(line.Key, 20), FormatShortText(line.Value));
        }

        /// <summary>
        /// A bar is valid from 0 through CurrentBar inclusive. No bar is valid while CurrentBar is
        /// negative.
        /// </summary>
        private bool IsBarValid(int barIndex)
        {
            if (barIndex < 0)
                return false;

            if (CurrentBar < 0)
                return false;

            return barIndex <= CurrentBar;
        }

        /// <summary>
        /// Returns null for an invalid index and for any exception thrown by GetCandle, so callers
        /// must check for null.
        /// </summary>
        private IndicatorCandle GetCandleSafe(int barIndex)
        {
            if (!IsBarValid(barIndex))
                return null;

            try
            {
                return GetCandle(barIndex);
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
            catch (IndexOutOfRangeException)
            {
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private List<BarSignal> GetFallbackLevels()
        {
            return emptyLevels;
        }

        /// <summary>
        /// Caches every result per bar in signalsByBar, including the empty lists from a missing
        /// candle, missing footprint data or an exception. A bar that failed is therefore not read
        /// again until ResetFootprintCache. Levels with neither bid nor ask volume are dropped and
        /// the rest are sorted by ascending price. The cached list itself is returned.
        /// </summary>
        private List<BarSignal> GetFootprintLevels(int barIndex)
        {
            if (!IsBarValid(barIndex))
            {
                SetStatusMessage($"Skip bar {barIndex}");
                // Bars outside 0..CurrentBar return the shared emptyLevels list uncached. Callers
                // receive that list itself, not a copy.
                return GetFallbackLevels();
            }

            if (signalsByBar.TryGetValue(barIndex, out var cachedLevels))
                return cachedLevels;

            var levels = new List<BarSignal>();

            try
            {
                var candle = GetCandleSafe(barIndex);
                if (candle == null)
                {
                    SetStatusMessage($"No candle {barIndex}");
                    signalsByBar[barIndex] = levels;
                    return levels;
                }

                var rawLevels = candle.GetAllPriceLevels();
                if (rawLevels == null)
                {
                    SetStatusMessage($"No FP {barIndex}");
                    signalsByBar[barIndex] = levels;
                    return levels;
                }

                foreach (var info in rawLevels)
                {
                    if (info == null)
                        continue;

                    // An exception from one level skips only that level, and the rest of the bar
                    // is still read.
                    try
                    {
                        var price = info.Price;
                        var bid = info.Bid;
                        var ask = info.Ask;

                        if (bid <= 0m && ask <= 0m)
                            continue;

                        levels.Add(new BarSignal
                        {
                            Price = price,
                            Bid = bid,
                            Ask = ask
                        });
                    }
                    catch
                    {
                        // Skip malformed or temporarily unavailable price-volume info
                    }
                }

                levels = levels
                    .OrderBy(x => x.Price)
                    .ToList();

                // footprintDataOk and lastFootprintOkBar change only when at least one level
                // survives.
                if (levels.Count > 0)
                {
                    footprintDataOk = true;
                    lastFootprintOkBar = barIndex;
                    SetStatusMessage($"OK {barIndex} lvls {levels.Count}");
                }
                else
                {
                    SetStatusMessage($"No FP data {barIndex}");
                }

                signalsByBar[barIndex] = levels;
                return levels;
            }
            catch (ArgumentOutOfRangeException)
            {
                footprintErrorCount++;
                lastFootprintErrorBar = barIndex;
                SetStatusMessage($"Err OOR {barIndex}");
                signalsByBar[barIndex] = levels;
                return levels;
            }
            catch (IndexOutOfRangeException)
            {
                footprintErrorCount++;
                lastFootprintErrorBar = barIndex;
                SetStatusMessage($"Err IDX {barIndex}");
                signalsByBar[barIndex] = levels;
                return levels;
            }
            catch (Exception)
            {
                footprintErrorCount++;
                lastFootprintErrorBar = barIndex;
                SetStatusMessage($"Err FP {barIndex}");
                signalsByBar[barIndex] = levels;
                return levels;
            }
        }
        /// <summary>
        /// Counts the longest run of adjacent footprint levels where the next level's ask outweighs
        /// the current level's bid by the factor imbalanceRatioPct / 100, e.g. imbalanceRatioPct 300 means the
        /// ask must exceed 3x the bid; returns true once that run reaches stackedImbalanceLevels.
        /// </summary>
        private bool CountAskImbalanceRun(int barIndex, out int maxConsecutiveLevels)
        {
            maxConsecutiveLevels = 0;

            // The extra sort with ToList builds a new list, so this loop never works on the cached
            // list or the shared empty list.
            var levels = GetFootprintLevels(barIndex)
                .OrderBy(x => x.Price)
                .ToList();

            // With fewer than two levels there is no adjacent pair to compare, so the result is
            // false and the count is 0.
            if (levels.Count < 2)
                return false;

            var multiplier = imbalanceRatioPct / 100m;
            var consecutiveCount = 0;

            for (var i = 0; i < levels.Count - 1; i++)
            {
                var currentLevel = levels[i];
                var nextLevel = levels[i + 1];

                // A zero bid would make any ask an imbalance, so such a pair breaks the run. The
                // ask must also reach minImbalanceVolume.
                if (nextLevel.Ask >= minImbalanceVolume
                    && currentLevel.Bid > 0
                    && nextLevel.Ask > currentLevel.Bid * multiplier)
                {
                    consecutiveCount++;
                    maxConsecutiveLevels = Math.Max(maxConsecutiveLevels, consecutiveCount);
                }
                else
                {
                    consecutiveCount = 0;
                }
            }

            return maxConsecutiveLevels >= stackedImbalanceLevels;
        }

        /// <summary>
        /// Mirrors the ask test: each level's bid is compared with the ask one level higher. With
        /// imbalanceRatioPct 300, a bid of 900 against an ask of 250 counts, since 900 &gt; 750. A
        /// run of 3 pairs spans 4 levels, and the result is true once the longest run reaches
        /// stackedImbalanceLevels.
        /// </summary>
        private bool CountBidImbalanceRun(int barIndex, out int maxConsecutiveLevels)
        {
            maxConsecutiveLevels = 0;

            var levels = GetFootprintLevels(barIndex)
                .OrderBy(x => x.Price)
                .ToList();

            if (levels.Count < 2)
                return false;

            var multiplier = imbalanceRatioPct / 100m;
            var consecutiveCount = 0;

            for (var i = 0; i < levels.Count - 1; i++)
            {
                var currentLevel = levels[i];
                var nextLevel = levels[i + 1];

                if (currentLevel.Bid >= minImbalanceVolume
                    && nextLevel.Ask > 0
                    && currentLevel.Bid > nextLevel.Ask * multiplier)
                {
                    consecutiveCount++;
                    maxConsecutiveLevels = Math.Max(maxConsecutiveLevels, consecutiveCount);
                }
                else
                {
                    consecutiveCount = 0;
                }
            }

            return maxConsecutiveLevels >= stackedImbalanceLevels;
        }
        /// <summary>
        /// Sums bid and ask volume in the bottom zone, which is absorptionEdgePct percent of the
        /// bar's range above its Low. With a Low of 100, a High of 102 and 25%, the zone reaches
        /// 100.5. Four tests must all pass: volume, bid dominance, the close rejection and delta.
        /// It returns false for a missing candle, no levels, a zero range or a tick size that is
        /// not positive.
        /// </summary>
        private bool PassesAbsorptionFilter(int barIndex)
        {
            var candle = GetCandleSafe(barIndex);
            if (candle == null)
                return false;

            var levels = GetFootprintLevels(barIndex);
            if (levels.Count == 0)
                return false;

            var barRange = candle.High - candle.Low;
            if (barRange <= 0m)
                return false;

            var tickSize = GetTickSize();
            if (tickSize <= 0m)
                return false;

            var absorptionZoneSize = barRange * (absorptionEdgePct / 100m);
            var bottomZoneThreshold = candle.Low + absorptionZoneSize;

            decimal absorbedBid = 0m;
            decimal absorbedAsk = 0m;
            decimal totalVolume = 0m;

            foreach (var level in levels)
            {
                if (level.Price <= bottomZoneThreshold)
                {
                    absorbedBid += level.Bid;
                    absorbedAsk += level.Ask;
                    totalVolume += level.Bid + level.Ask;
                }
            }

            // The level with the most bid volume; nearLow then compares its price with candle.Low.
            var lowestLevel = levels
                .OrderByDescending(x => x.Bid)
                .FirstOrDefault();

            // nearLow holds when the heaviest bid level sits within half a tick of the Low. It can
            // satisfy the volume, dominance and delta tests on its own, but not the close test.
            var nearLow = lowestLevel != null
                && Math.Abs(lowestLevel.Price - candle.Low) <= (tickSize / 2m);

            var hasSignificantVolume = totalVolume >= minAbsorptionVolume || nearLow;

            // Bid dominance is strict, so equal bid and ask volume fails unless nearLow holds.
            var isBidDominant = absorbedBid > absorbedAsk || nearLow;

            // The close must sit at least absorptionCloseRejectPct percent of the range above the
            // Low. A Close of 101.5 in a range from 100 to 102 scores 0.75, which passes a 50%
            // setting.
            var closeAboveLow = (candle.Close - candle.Low) / barRange
                                >= absorptionCloseRejectPct / 100m;

            // When useDeltaConfirmForAbsorption is false this test always passes; otherwise it needs
            // non-positive delta, bids at least 1.5x asks in the zone, or nearLow.
            var isPositiveDelta = !useDeltaConfirmForAbsorption
                || candle.Delta <= 0m
                || absorbedBid >= absorbedAsk * 1.5m
                || nearLow;

            return hasSignificantVolume && isBidDominant && closeAboveLow && isPositiveDelta;
        }
    }
}
