/*
 * Draws the strategy's on-chart display and switches which panel and series the indicator uses.
 * UpdatePanelVisibility chooses between a dedicated panel that shows the equity series and the
 * price panel with the trade and level series. OnRender checks the license, then the bar count and
 * chart info. When the equity curve is not in its own panel, it draws a one-line summary at the
 * top-left, then a right-aligned key/value box whose rows come from BuildStatsRows. After that it
 * can draw per-bar marker labels taken from cardHistory and an embedded equity curve. All of these
 * read counters and trade state kept elsewhere in the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ATAS.Indicators;
using ATAS.Indicators.Drawing;
using OFT.Rendering.Context;
using Color        = System.Drawing.Color;
using ChartRect    = System.Drawing.Rectangle;


namespace ATAS.Indicators
{
public partial class SollaRex : Indicator
{
    private void UpdatePanelVisibility()
	{
		// NewPanel mode moves the indicator to a new panel and locks it there. Every other mode
		// returns it to the candles panel and unlocks it. Both branches end in
		// UpdateBandVisibility, so the band series follow whichever panel was chosen.
		if (equityCurveDisplay == EquityCurveDisplayMode.NewPanel)
		{
			// Dedicate the indicator panel to the equity curve.
			Panel = IndicatorDataProvider.NewPanel;
			DenyToChangePanel = true;
			equitySeries.IsHidden = false;
			// These eight series are all hidden here, so among the series this method touches, the
			// new panel shows only the equity series.
			foreach (var serie in new ValueDataSeries[] { longSeries, shortSeries, longSetupSeries, shortSetupSeries, longStopSeries, longTargetSeries, shortStopSeries, shortTargetSeries })
			{
				serie.IsHidden = true;
			}
			UpdateBandVisibility();
			return;
		}

		// Embedded modes go back to the price panel.
		Panel = IndicatorDataProvider.CandlesPanel;
		DenyToChangePanel = false;
		// The equity series stays visible in every embedded mode except Off.
		equitySeries.IsHidden = (equityCurveDisplay == EquityCurveDisplayMode.Off);
		// The entry series are always shown on the price panel. The setup, stop and target series
		// follow showTradeLines.
		longSeries.IsHidden = false;
		shortSeries.IsHidden = false;
		longSetupSeries.IsHidden = !showTradeLines;
		shortSetupSeries.IsHidden = !showTradeLines;
		longStopSeries.IsHidden = !showTradeLines;
		longTargetSeries.IsHidden = !showTradeLines;
		shortStopSeries.IsHidden = !showTradeLines;
		shortTargetSeries.IsHidden = !showTradeLines;
		UpdateBandVisibility();
	}

	// ===== RENDER VISUALIZATION =====
	/// <summary>
	/// Implements OnRender — summary label at chart top, stats panel, optional markers and equity curve.
	/// </summary>
	protected override void OnRender(RenderContext context, DrawingLayouts layout)
	{
		// The license check runs before base.OnRender. An unlicensed instance therefore has its
		// state cleared by ResetState and draws nothing but the unauthorized message.
		if (!IsLicenseActive)
		{
			ResetState();
			DrawUnauthorizedMessage(context);
			return;
		}

		base.OnRender(context, layout);

		// Drawing needs at least two bars and chart info. Until then the frame stays empty.
		if (CurrentBar < 2 || ChartInfo == null)
			return;

		if (equityCurveDisplay == EquityCurveDisplayMode.NewPanel)
		{
			// The curve lives in its own panel; nothing is drawn on the price panel.
			return;
		}

			// Container or its region may be null. The label position then falls back to (6, 6).
			var region = Container?.Region;

			// Info label position: 6px from top-left of chart area
			var x = (region?.Left ?? 0) + 6;
			var y = (region?.Top  ?? 0) + 6;

			// The label font is one point below LabelSize, floored at 8. For example, LabelSize 12
			// gives 11, and LabelSize 6 gives 8.
			var font = new OFT.Rendering.Tools.RenderFont("Arial", Math.Max(8, LabelSize - 1));

			// The chart-type tag stays empty until chartInfoDumped is set, so early frames show no
			// range or time tag.
			var rangeTag = chartInfoDumped
				? (isRangeChart ? $" [{rangeSize}-Range]" : " [Time]")
				: "";
			string posTag;
			if (activeTrade != null)
			{
				string trailPart = activeTrade.TrailingActivated
					? $"  TR-SL:{activeTrade.TrailingStopPrice:F2}"
					: "";
				// The reversal counter appears only in the exit modes that count candles.
				string revPart = exitMode == ExitMode.CandleCount ||
				                 exitMode == ExitMode.CandleAndTrail
					? $"  Rev:{activeTrade.ReversalCount}/{reversalCandlesRequired}"
					: "";
				posTag = $"  ● VIRTUAL {activeTrade.Direction} @{activeTrade.EntryPrice:F2}" +
				         $"  SL:{activeTrade.StopLoss:F2}  TP:{activeTrade.TakeProfit:F2}" +
				         $"  BE:{activeTrade.BreakEvenApplied}" +
				         $"{trailPart}{revPart}";
			}
			else
			{
				posTag = "  ○ Flat";
			}

			// A halt replaces the loss readout. The readout "DailyLoss:$x/$y" appears only when a
			// positive daily limit is set.
			var dailyTag = isHalted
				? "  ⚠ DAILY LIMIT HIT"
				: dailyMaxLoss > 0
					? $"  DailyLoss:${dailyLoss:F0}/${dailyMaxLoss:F0}"
					: "";

			context.DrawString(
				$"SollaRex{rangeTag}  Trades:{tradeCount}  W:{winCount}  L:{lossCount}  BE:{breakEvenCount}  SimNet$:{simNetUsd:F0}{posTag}{dailyTag}",
				font, LabelColor, x, y);

			DrawStatsPanel(context, region);
			if (showFootprintMarkers)
				DrawFootprintMarkers(context);
			if (showTradeLabels)
				DrawAnnotations(context);
			// The embedded equity curve is drawn only in the Final layout pass, so it is not drawn
			// in other layout passes.
			if (equityCurveDisplay == EquityCurveDisplayMode.EmbeddedBelow &&
			    layout == DrawingLayouts.Final &&
			    CurrentBar >= 1)
			{
				DrawEquityCurve(context, region, font);
			}
		}

		// ===== INFO LABEL (top-right) =====

		/// <summary>Draws the stats table (helper for OnRender).</summary>
		private void DrawStatsPanel(RenderContext context, ChartRect? destination)
		{
			// In Floating mode this method draws nothing. Off also draws nothing.
			if (statsWindowMode == StatsWindowMode.Floating)
				return;

			if (statsDisplayMode == StatsDisplayMode.Off)
				return;

			var lines = BuildStatsRows();
			if (lines.Count == 0)
				return;

			// An explicit destination wins over Container's region. With neither, the empty
			// rectangle ends the call.
			var region = destination ?? Container?.Region ?? ChartRect.Empty;
			if (region.IsEmpty)
				return;

			var displayLines = lines.Select(CompactAnalysisLine).ToList();
			// maxRows is a pixel budget: half the region height, at least 60. The font shrinks one
			// point at a time until the rows fit, but never below 7. For example, height 400 gives
			// a budget of 200. Twenty rows at size 12 need 330. The loop reaches size 7 (needing
			// 230) and stops there, so the box still exceeds the budget.
			int maxRows = Math.Max(60, region.Height / 2);
			int fontSize = LabelSize;
			int lineHeight = fontSize + 4;
			while (displayLines.Count * lineHeight + 10 > maxRows && fontSize > 7)
			{
				fontSize--;
				lineHeight = fontSize + 4;
			}

			var font = new OFT.Rendering.Tools.RenderFont("Consolas", fontSize);

			// The widest key and the widest value are measured so that every value starts in one
			// aligned column after maxKeyW plus pad.
			int maxKeyW = 0, maxValW = 0;
			foreach (var (k, v) in displayLines)
			{
				var sk = context.MeasureString(k, font);
				var sv = context.MeasureString(v, font);
				if (sk.Width > maxKeyW) maxKeyW = sk.Width;
				if (sv.Width > maxValW) maxValW = sv.Width;
			}

			int pad   = 8, innerPad = 6, colGap = 4;
			// The width cap is 420 in Full mode and 300 otherwise. The cap does not shorten any
			// text, so rows wider than the box are still drawn at full length.
			int boxW  = maxKeyW + maxValW + pad + innerPad * 2;
			int maxPanelW = statsDisplayMode == StatsDisplayMode.Full ? 420 : 300;
			boxW = Math.Min(boxW, maxPanelW);
			// colGap serves as the top and bottom padding of the box.
			int boxH  = displayLines.Count * lineHeight + colGap * 2;

			// Below the summary string, right-aligned
			int bx = region.Right - boxW - 8;
			int by = region.Top + 28;

			var boxBg     = Color.FromArgb(180, 10,  10,  10);
			var boxBorder = Color.FromArgb(80,  120, 120, 120);
			var sepColor  = Color.FromArgb(255, 80,  80,  80);

			context.FillRectangle(boxBg, new ChartRect(bx, by, boxW, boxH));
			context.DrawRectangle(new OFT.Rendering.Tools.RenderPen(boxBorder, 1f), new ChartRect(bx, by, boxW, boxH));

			int cy = by + colGap;
			foreach (var (key, val) in displayLines)
			{
				// Section headers are the rows whose key starts with "──" and whose value is
				// empty. They are drawn in grey, and their value is never drawn.
				bool isSep = key.StartsWith("──");
				var keyColor = isSep ? sepColor : LabelColor;
				var valColor = isSep ? sepColor : Color.FromArgb(255, 200, 230, 255);

				context.DrawString(key, font, keyColor, bx + innerPad, cy);
				if (!isSep && val.Length > 0)
					context.DrawString(val, font, valColor, bx + innerPad + maxKeyW + pad, cy);
				cy += lineHeight;
			}
		}

		/// <summary>Key/value rows for the stats table.</summary>
		private List<(string Key, string Value)> BuildStatsRows()
		{
			var result = new List<(string Key, string Value)>();

			decimal capital = initialCapital;
			// Break-evens are left out of the win rate. For example, 6 wins, 4 losses and 3
			// break-evens give 60.0%.
			int effectiveTrades = winCount + lossCount;
			decimal rangeWinRate = effectiveTrades > 0
				? 100m * winCount / effectiveTrades
				: 0m;

				// Compact returns this short list early. Every other mode that reaches here gets
				// the full list below.
				if (statsDisplayMode == StatsDisplayMode.Compact)
				{
					// Pos shows the virtual trade's direction and lots when one is active.
					// Otherwise it shows the net position when live ordering is enabled, and
					// "Flat" when it is not.
					string fcState = activeTrade != null
						? $"{activeTrade.Direction} {activeTrade.Lots}L"
						: IsLiveOrderingEnabled() ? $"{GetNetPosition()}" : "Flat";

					result.Add(("State", haltReason.ToString()));
					result.Add(("Pos", fcState));
					result.Add(("PnL", $"${simNetUsd:F0}"));
					result.Add(("Trades", $"{tradeCount} / WR {rangeWinRate:F1}%"));
				result.Add(("FP", footprintFilterMode.ToString()));
				result.Add(("FP Data", footprintDataOk ? "OK" : "No/Err"));
				result.Add(("FP Status", string.IsNullOrWhiteSpace(statusMessage) ? "—" : statusMessage));
				result.Add(("FP Markers", $"{cardHistory.Count}"));
				result.Add(("FP Marker LB", footprintMarkerLookbackBars <= 0 ? "Full" : $"{footprintMarkerLookbackBars}"));
				return result;
			}

				result.Add(("── Chart ──", ""));
				string tfRaw = ChartInfo?.TimeFrame?.ToString() ?? "(null)";
				result.Add(("TF Raw", tfRaw));
				result.Add(("TF Type", ChartInfo?.TimeFrame?.GetType().Name ?? "(null)"));
				// Reads "Detecting..." until chartInfoDumped is set.
				string chartModeText = chartInfoDumped
					? (isRangeChart
						? $"{rangeSize}-Range  Buffer:{entryBarBuffer}"
						: $"Time  Buffer:{entryBarBuffer}")
					: "Detecting...";
				result.Add(("Type", chartModeText));
				result.Add(("IsRange", isRangeChart ? "YES ★" : "No"));
				result.Add(("Run Mode", GetRunMode().ToString()));
				// The execution model only applies to Backtest runs, so other run modes show a
				// dash.
				result.Add(("BT Exec", GetRunMode() == StrategyRunMode.Backtest ? backtestExecutionModel.ToString() : "—"));
				result.Add(("Pred FP", predictiveFootprintMode.ToString()));
				result.Add(("Pred Vol/D", predictiveVolumeDeltaScope.ToString()));
				result.Add(("Pred Ord", predictiveEntryOrderType.ToString()));
				result.Add(("Pred LimOff", $"{predictiveStopLimitOffsetTicks}t"));
				result.Add(("Pred Pend", strategyState != null
					? $"{strategyState.Status} B{strategyState.SetupBarIndex}"
					: "No"));
				result.Add(("SameBar", sameBarFillPolicy.ToString()));
				result.Add(("Execution", "Simulation Only"));
				result.Add(("OCO Status", "n/a"));
				result.Add(("VWAP Store", $"BarIdx {vwapPoints.Count}"));
				result.Add(("── Footprint ──", ""));
				result.Add(("FP Mode", footprintFilterMode.ToString()));
				result.Add(("FP Data", footprintDataOk ? "OK" : "Unavailable"));
				// Full mode passes statusMessage through FormatShortText with 32, while Compact
				// shows it as it is.
				result.Add(("FP Status", string.IsNullOrWhiteSpace(statusMessage) ? "—" : FormatShortText(statusMessage, 32)));
				result.Add(("FP FailOpen", footprintFailOpen ? "Yes" : "No"));
				result.Add(("FP Marker LB", footprintMarkerLookbackBars <= 0 ? "Full" : $"{footprintMarkerLookbackBars}"));
				result.Add(("FP Markers", $"{cardHistory.Count}"));
				result.Add(("Imb", $"{imbalanceRatioPct:F0}% / Vol {minImbalanceVolume:F0} / Stack {stackedImbalanceLevels}"));
				result.Add(("Abs", $"Vol {minAbsorptionVolume:F0} / Edge {absorptionEdgePct:F0}% / Reject {absorptionCloseRejectPct:F0}%"));
				// Probes the five bars ending at the last closed bar. For example, CurrentBar 100
				// gives idx 99 and the bars 95 through 99. The probe needs at least four prior
				// bars and an active footprint filter.
				if (CurrentBar >= 4 && footprintFilterMode != FootprintFilterMode.Off)
				{
					// Any exception from the pattern checks becomes an "n/a" row naming the
					// exception type, so the rest of the panel still renders.
					try
					{
						var idx = CurrentBar > 0 ? CurrentBar - 1 : CurrentBar;
						int iN = idx - 4, iN1 = idx - 3, iN2 = idx - 2, iN3 = idx - 1, iN4 = idx;
						if (IsBarValid(iN) && IsBarValid(iN1) && IsBarValid(iN2) &&
						    IsBarValid(iN3) && IsBarValid(iN4))
						{
							this.TryFindLowAbsorption(iN, iN1, iN2, iN3, iN4, out var absLong);
							this.TryFindHighAbsorption(iN, iN1, iN2, iN3, iN4, out var absShort);
							this.TryFindBullishImbalance(iN, iN1, iN2, iN3, iN4, out var imbLong, out _);
							this.TryFindBearishImbalance(iN, iN1, iN2, iN3, iN4, out var imbShort, out _);
							result.Add(("FP C1-C5 L", "Abs:" + absLong + " BI:" + imbLong));
							result.Add(("FP C1-C5 S", "Abs:" + absShort + " SI:" + imbShort));
						}
						else
						{
							result.Add(("FP C1-C5 L", "n/a (bars)"));
							result.Add(("FP C1-C5 S", "n/a (bars)"));
						}
					}
					catch (Exception ex)
					{
						result.Add(("FP C1-C5 L", $"n/a ({ex.GetType().Name})"));
						result.Add(("FP C1-C5 S", "n/a"));
					}
				}
			result.Add(("── Position ──", ""));
				result.Add(("Runtime", haltReason.ToString()));
				result.Add(("Health", healthStatus));
				if (!string.IsNullOrWhiteSpace(healthAction))
					result.Add(("Health Act", healthAction));
				if (lastHealthCheckTime != DateTime.MinValue)
					result.Add(("Last Check", lastHealthCheckTime.ToLocalTime().ToString("HH:mm:ss")));
				result.Add(("Pending", isCardActive ? "YES" : "No"));
				result.Add(("VirtualPos", $"{GetNetPosition()}"));
				result.Add(("Protection", GetVirtualStopTakeProfitText()));
				// The lock shows ON while the current UTC time is still before entryLockUntilUtc.
				result.Add(("Lock", DateTime.UtcNow < entryLockUntilUtc ? "ON" : "off"));
				result.Add(("LastEntryBar", $"{lastCommandBar}"));
				// Long ids are cut to their last 24 characters. For example, a 30-character id
				// shows characters 7 through 30.
				if (!string.IsNullOrWhiteSpace(activeTradeId))
					result.Add(("TradeId", activeTradeId.Length <= 24
						? activeTradeId
						: activeTradeId[^24..]));

				if (activeTrade != null)
				{
					result.Add(("Dir",         activeTrade.Direction.ToString()));
					result.Add(("Model Entry", $"{activeTrade.EntryPrice:F2}"));
					// Shows "pending" until an actual fill price above zero is recorded.
					result.Add(("Fill Entry",  activeTrade.ActualEntryPrice > 0 ? $"{activeTrade.ActualEntryPrice:F2}" : "pending"));
					result.Add(("SL",          $"{activeTrade.StopLoss:F2}"));
					result.Add(("TP",          $"{activeTrade.TakeProfit:F2}"));
					result.Add(("Lots",        $"{activeTrade.Lots} model / {activeTrade.ActualFilledLots} fill"));
					result.Add(("BE",          activeTrade.BreakEvenApplied ? "✓" : "—"));
					if (activeTrade.TrailingActivated)
						result.Add(("Trail SL", $"{activeTrade.TrailingStopPrice:F2}"));
					if (activeTrade.SameBarExit)
						result.Add(("⚠ Same-bar", "Range exit"));
				}
				else
				{
					result.Add(("Status",      "Flat"));
				}

				// This section appears only when a lot limit is set. Remaining is floored at 0, so
				// a limit of 3 with 5 lots used shows 0.
				if (maxPositionLots > 0)
				{
					int usedLots = GetOpenLots();
					result.Add(("── Position Limit ──", ""));
					result.Add(("Max Lots", $"{maxPositionLots}"));
					result.Add(("Used Lots", $"{usedLots}"));
					result.Add(("Remaining", $"{Math.Max(0, maxPositionLots - usedLots)}"));
				}

				if (dailyMaxLoss > 0)
				{
					result.Add(("── Daily Risk ──", ""));
					result.Add(("Daily Loss", $"${dailyLoss:F0}"));
					result.Add(("Daily Limit", $"${dailyMaxLoss:F0}"));
					result.Add(("Status",      isHalted ? "⚠ HALTED" : "OK"));
				}

				result.Add(("── Sessions ──", ""));
				// Each entry in recordedTrades becomes a numbered S1, S2, ... row with its start
				// and end. An empty list shows "All hours".
				if (recordedTrades.Count == 0)
				{
					result.Add(("Trading", "All hours"));
				}
				else
				{
					for (int i = 0; i < recordedTrades.Count; i++)
					{
						var sess = recordedTrades[i];
						result.Add(($"S{i+1}", $"{sess.Start:hh\\:mm}–{sess.End:hh\\:mm}"));
					}
				}

				result.Add(("── Stats ──", ""));
				result.Add(("Trades",    $"{tradeCount}"));
				result.Add(("W / L / BE","" + winCount + " / " + lossCount + " / " + breakEvenCount));
				result.Add(("Timeout",   $"{timeoutCount}"));
				// For example, 3 ambiguous bars over 40 trades reads "3 / 40 = 7.5%". With no
				// trades, only the raw count is shown.
				result.Add(("Ambiguous",
					tradeCount > 0
						? $"{ambiguousBarCount} / {tradeCount} = {100m * ambiguousBarCount / tradeCount:F1}%"
						: $"{ambiguousBarCount}"));
				result.Add(("Win Rate",  $"{rangeWinRate:F1}%"));
				result.Add(("Net Ticks", $"{netTicks}  (total×lots)"));
				result.Add(("Sim Net $", $"{simNetUsd:F2}"));
				result.Add(("Fill Net $", $"{fillNetUsd:F2}"));
				result.Add(("Slippage $", $"{slippageUsd:F2}"));
				result.Add(("Fees $",     $"{feesUsd:F2}"));
				// Net Fees subtracts the fees from the fill-based net, not from the simulated net.
				result.Add(("Net Fees $", $"{fillNetUsd - feesUsd:F2}"));

				// Profit % is measured against initialCapital, with an explicit plus sign. For
				// example, 250 on 10000 reads "+2.50%".
				if (capital > 0)
				{
					var pctProfit = 100m * simNetUsd / capital;
					result.Add(("Profit %", pctProfit >= 0
						? $"+{pctProfit:F2}%"
						: $"{pctProfit:F2}%"));
				}

				// The overall win rate from this tuple is discarded, because the Win Rate row
				// above uses rangeWinRate. The fifth element is the sample size used for the
				// warnings.
				var (evVal, _, avgWinVal, avgLossVal, evN) = ComputeWinRateMetrics(winCount, lossCount, sumWinTicks, sumLossTicks);
				var (evLongVal,  wrLongVal,  avgWLong,  avgLLong,  evNLong)  = ComputeWinRateMetrics(longWins, longLosses, longWinTicks, longLossTicks);
				var (evShortVal, wrShortVal, avgWShort, avgLShort, evNShort) = ComputeWinRateMetrics(shortWins, shortLosses, shortWinTicks, shortLossTicks);

				// A sample under 30 adds a "⚠n=" warning to the EV row.
				string nWarn = evN < 30 ? $" ⚠n={evN}" : "";
				result.Add(("── EV (t/lot) ──", ""));
				result.Add(("EV All",     $"{evVal:F2}t{nWarn}"));
				// Each per-trade average guards against a zero count with a fixed zero string. The
				// decimal cast keeps fractions, so 7 ticks over 2 trades reads 3.50t.
				result.Add(("EV All Model", modelTradeCount > 0
					? $"{(decimal)modelTicksSum / modelTradeCount:F2}t"
					: "0.00t"));
				result.Add(("EV Fill", fillTradeCount > 0
					? $"${fillPnlSum / fillTradeCount:F2}/tr"
					: "$0.00/tr"));
				result.Add(("EV Ex-Amb", exAmbiguousTradeCount > 0
					? $"{(decimal)exAmbiguousTicksSum / exAmbiguousTradeCount:F2}t"
					: "0.00t"));
				result.Add(("EV AmbOnly", ambiguousTradeCount > 0
					? $"{(decimal)ambiguousTicksSum / ambiguousTradeCount:F2}t"
					: "0.00t"));
				result.Add(("AvgWin",     $"+{avgWinVal:F1}t"));
				result.Add(("AvgLoss",    $"{avgLossVal:F1}t"));
				// MFE Capture is the share of favourable excursion kept. For example, 200 MFE
				// ticks with 50 given back gives 75.0%.
				if (excursionTradeCount > 0)
				{
					result.Add(("Avg MFE",  $"{(decimal)sumMfeTicks / excursionTradeCount:F1}t"));
					result.Add(("Avg MAE",  $"{(decimal)sumMaeTicks / excursionTradeCount:F1}t"));
					result.Add(("Avg Giveback", $"{(decimal)sumGivebackTicks / excursionTradeCount:F1}t"));
					result.Add(("MFE Capture", sumMfeTicks > 0
						? $"{100m * (sumMfeTicks - sumGivebackTicks) / sumMfeTicks:F1}%"
						: "0.0%"));
				}

				// The long and short breakdowns appear only when that side has a sample. Their
				// indented "  WR" and "  AvgW" keys repeat across the two sides.
				if (evNLong > 0)
				{
					string nLw = evNLong < 30 ? $" ⚠n={evNLong}" : "";
					result.Add(("EV Long",   $"{evLongVal:F2}t{nLw}"));
					result.Add(("  WR",      $"{wrLongVal:F1}%  W:{longWins} L:{longLosses}"));
					result.Add(("  AvgW",    $"+{avgWLong:F1}t  AvgL:{avgLLong:F1}t"));
				}

				if (evNShort > 0)
				{
					string nSw = evNShort < 30 ? $" ⚠n={evNShort}" : "";
					result.Add(("EV Short",  $"{evShortVal:F2}t{nSw}"));
					result.Add(("  WR",      $"{wrShortVal:F1}%  W:{shortWins} L:{shortLosses}"));
					result.Add(("  AvgW",    $"+{avgWShort:F1}t  AvgL:{avgLShort:F1}t"));
				}

				result.Add(("── Sizing ──", ""));
				result.Add(("Mode", sizingMode.ToString()));
				// Each bound reads "off" when it is not positive. For example, min 4 with no max
				// shows "4–off".
				result.Add(("SL Ticks", (minStopTicks > 0 ? $"{minStopTicks}" : "off") + "–" +
				                         (maxStopTicks > 0 ? $"{maxStopTicks}" : "off")));
				if (sizingMode == SizingMode.Martingale)
				{
					result.Add(("Mart. Debt", $"${martingaleDebt:F2}"));
					result.Add(("Mart. Max",
						$"{maxMartingaleLots} lots / ${maxMartingaleDebtUsd:F0}"));
					result.Add(("Mart. Halt", isHalted ? "YES" : "No"));
				}
				if (sizingMode == SizingMode.Kelly)
				{
					// The Kelly win rate uses the recent outcomes actually recorded, shown against
					// the lookback. For example, 6 wins in 10 of a 20-trade lookback reads "60.0%
					// (10/20)".
					int kWn = recentOutcomes.Count;
					result.Add(("Kelly WR", $"{(kWn > 0 ? 100m * recentWins / kWn : 0m):F1}%" +
					                         $" ({kWn}/{kellyLookbackTrades})"));
					result.Add(("Kelly f*", $"{kellyFraction:F3}"));
					result.Add(("Kelly Lots", $"{kellyContracts}"));
					result.Add(("Kelly Skip", kellyCanSkipTrade ? "Allowed" : "Min 1 lot"));
				}
				if (!string.IsNullOrWhiteSpace(riskNote))
					result.Add(("Sizing Skip", riskNote));
				result.Add(("Peak Lots", $"{peakLots}"));
				result.Add(("Total Lots", $"{totalLots}"));

				// Peak margin is peakLots times MarginPerContract. It appears only when a margin
				// is set.
				if (MarginPerContract > 0)
					result.Add(("Peak Margin", $"${peakLots * MarginPerContract:F0}"));

				result.Add(("── Streaks ──", ""));
				result.Add(("Max Win Str.",  $"{maxWinStreak}"));
				result.Add(("Max Loss Str.", $"{maxLossStreak}"));
				result.Add(("Max DD%",       capital > 0 ? $"{maxDrawdownPct:F2}%" : "—"));

				if (drawdownRunCount > 0)
				{
					// Loss lengths are grouped into buckets of 1, 2–3, 4, 5–6 and 7+, and each
					// bucket's count is shown as a percentage of drawdownRunCount.
					int d1 = 0, d23 = 0, d4 = 0, d56 = 0, d7p = 0;
					// Keys are loss-run lengths and values are run counts. For example, {1:5, 3:2,
					// 8:1} over 8 runs gives 62.5%, 25.0%, 0.0%, 0.0% and 12.5%.
					foreach (var kv in lossRunHistogram)
					{
						int len = kv.Key;
						if (len <= 1)       d1  += kv.Value;
						else if (len <= 3)  d23 += kv.Value;
						else if (len == 4)  d4  += kv.Value;
						else if (len <= 6)  d56 += kv.Value;
						else                d7p += kv.Value;
					}
					result.Add(("── Loss Dist ──", ""));
					result.Add(("1",   $"{100m * d1  / drawdownRunCount:F1}%"));
					result.Add(("2–3", $"{100m * d23 / drawdownRunCount:F1}%"));
					result.Add(("4",   $"{100m * d4  / drawdownRunCount:F1}%"));
					result.Add(("5–6", $"{100m * d56 / drawdownRunCount:F1}%"));
					result.Add(("7+",  $"{100m * d7p / drawdownRunCount:F1}%"));
				}

				if (capital > 0 && doublingCount > 0)
				{
					result.Add(("── Doubling ──", ""));
					result.Add(("# Doubles", $"{doublingCount}"));
					// The summed gaps come to the last bar minus the first. For example, doubling
					// bars 100, 250 and 400 give an average of (400-100)/2 = 150 bars.
					if (doublingBars.Count >= 2)
					{
						double totalI = 0;
						for (int i = 1; i < doublingBars.Count; i++)
							totalI += (doublingBars[i] - doublingBars[i - 1]);
						double avgInt = totalI / (doublingBars.Count - 1);
						result.Add(("Avg Interval", $"{avgInt:F0} bars"));
					}
					// At most six timestamps are listed, bounded by the shorter of the two lists.
					// The "+N more" count is based on doublingTimes alone.
					int dles = Math.Min(6, Math.Min(doublingTimes.Count, doublingBars.Count));
					for (int i = 0; i < dles; i++)
						result.Add(($"  x{i + 1}", doublingTimes[i].ToString("MM/dd HH:mm")));
					if (doublingTimes.Count > 6)
						result.Add(($"  +{doublingTimes.Count - 6} more", ""));
				}

				return result;
		}

	// ===== MARKERS =====
	/// <summary>
	/// Draws the stacked marker labels of the visible bars, above or below each bar.
	/// </summary>
	private void DrawFootprintMarkers(RenderContext context)
	{
		if (!showFootprintMarkers)
			return;

		// Markers are placed against the price chart container, not Container, because their
		// coordinates come from price and bar positions.
		IChartContainer priceChart = ChartInfo?.PriceChartContainer;
		if (priceChart == null) return;
		var region = priceChart.Region;
		if (region.IsEmpty) return;

		var arrowFont = new OFT.Rendering.Tools.RenderFont("Consolas",
			Math.Max(7, LabelSize - 2));
		var bgColor = Color.FromArgb(130, 10, 10, 10);

		// Visible bars are read by reflection. A failed lookup falls back to 0 for the first bar
		// and CurrentBar for the last, which widens the scan to the whole history.
		var visStart = GetFirstVisibleBar(priceChart);
		var visEnd   = GetLastVisibleBar(priceChart);

		// One bar is taken beyond each visible edge, so markers on partly visible bars still draw.
		// Markers are grouped by bar so each group stacks as a unit.
		var byBar = cardHistory
			.Where(t => t.BarIndex >= visStart - 1 && t.BarIndex <= visEnd + 1)
			.GroupBy(t => t.BarIndex)
			.OrderBy(g => g.Key);
		decimal tick = GetTickSize();

		foreach (var group in byBar)
		{
			int barIdx = group.Key;
			int cx;
			// A bar whose x position cannot be resolved is skipped rather than ending the frame.
			// Bars more than 50px outside the region are skipped as well.
			try { cx = priceChart.GetXByBar(barIdx, true); }
			catch { continue; }
			if (cx < region.Left - 50 || cx > region.Right + 50) continue;

			IndicatorCandle candle = GetCandle(barIdx);
			// Markers anchor two ticks above the high or below the low, so they do not cover the
			// wick.
			int yHigh = priceChart.GetYByPrice(candle.High + (tick * 2m), false);
			int yLow  = priceChart.GetYByPrice(candle.Low  - (tick * 2m), false);
			int stackAbove = 0, stackBelow = 0;

			// Ordering by priority and then text keeps the stacking order the same from frame to
			// frame.
			foreach (var ta in group.OrderBy(t => t.Priority).ThenBy(t => t.Text))
			{
				var ts = context.MeasureString(ta.Text, arrowFont);
				int boxW = ts.Width + 6, boxH = ts.Height + 4;
				// Top boxes grow upward from yHigh and bottom boxes grow downward from yLow, each
				// adding its height plus 2px. For example, after one 16px top box, the next top
				// box starts at yHigh minus its height minus 18.
				int boxY = ta.Top ? yHigh - boxH - stackAbove : yLow + stackBelow;
				int boxX = cx - boxW / 2;
				var boxRect = new ChartRect(boxX, boxY, boxW, boxH);

				context.FillRectangle(bgColor, boxRect);
				context.DrawRectangle(new OFT.Rendering.Tools.RenderPen(ta.Color, 1f), boxRect);
				context.DrawString(ta.Text, arrowFont, ta.Color, boxX+3, boxY+2);

				if (ta.Top) stackAbove += boxH + 2;
				else        stackBelow += boxH + 2;
			}
		}
	}

	/// <summary>Returns the leftmost bar index currently visible on the chart.</summary>
	private static int GetFirstVisibleBar(object priceChart)
	{
		try
		{
			// The newer property name is tried first. Any exception, or a value that is not an
			// int, falls through to the default.
			var prop = priceChart.GetType().GetProperty("FirstVisibleBarNumber")
			        ?? priceChart.GetType().GetProperty("FirstVisibleBar");
			var val = prop?.GetValue(priceChart);
			if (val is int i) return i;
		}
		catch { }
		return 0;
	}

	/// <summary>Returns the rightmost bar index currently visible on the chart.</summary>
	private int GetLastVisibleBar(object priceChart)
	{
		try
		{
			var prop = priceChart.GetType().GetProperty("LastVisibleBarNumber")
			        ?? priceChart.GetType().GetProperty("LastVisibleBar");
			var val = prop?.GetValue(priceChart);
			if (val is int i) return i;
		}
		catch { }
		return CurrentBar;
	}
	}
	}
