/*
 * Declares the strategy's settings as public enums, where the parameter grid can list them, and
 * nests private enums in the partial SollaRex class for trade direction, exit reasons, halt and
 * lifecycle state, chart annotations, predictive pending orders and footprint check results.
 * Several members are aliases that reuse an earlier member's number. An alias compares equal to
 * its original and cannot be told apart from it once stored.
 */
namespace ATAS.Indicators
{
    // ─── Settings shown in the parameter grid ───

    public enum StrategyRunMode
    {
        /// <summary>
        /// Backtest is 0, so a StrategyRunMode field that was never set reads Backtest.
        /// </summary>
        Backtest,
        LiveStrict,
        LivePredictive
    }

    public enum BacktestExecutionModel
    {
        CloseEntry,
        PredictiveStopOrder
    }

    public enum PredictiveEntryOrderType
    {
        StopMarket,
        StopLimit
    }

    public enum PredictiveVolumeDeltaScope
    {
        C1ToC4,
        C1ToC4PlusPartialC5,
        DisabledInPredictive
    }

    public enum PredictiveFootprintMode
    {
        UseC1ToC4Only,
        UseC1ToC4AndValidateAfterFill,
        RequireRealtimeReadyOnly,
        DisableFootprintForPredictiveEntry
    }

    public enum ExitMode
    {
        TrailingStop,
        CandleCount,
        CandleAndTrail
    }

    /// <summary>
    /// The simulated stop fills at its stop price, as a stop market order.
    /// </summary>
    public enum ProtectiveStopOrderType
    {
        StopMarket
    }

    /// <summary>
    /// The simulated target fills at its price, as a limit order.
    /// </summary>
    public enum ProtectiveTargetOrderType
    {
        Limit
    }

    public enum SameBarFillPolicy
    {
        Conservative,
        OptimisticTargetFirst,
        IgnoreAmbiguous
    }

    public enum OcoMode
    {
        /// <summary>
        /// ClientSide is the only member and has the value 0, so it is also the default.
        /// </summary>
        ClientSide
    }

    public enum SizingMode
    {
        Fixed,
        Kelly,
        Martingale
    }

    public enum FootprintFilterMode
    {
        Off,
        ImbalanceOnly,
        AbsorptionOnly,
        ImbalanceOrAbsorption,
        ImbalanceAndAbsorption,
        /// <summary>
        /// None is another name for Off, both 0, so a switch cannot have a case for both; the
        /// compiler rejects the duplicate label.
        /// </summary>
        None = Off
    }

    public enum StatsWindowMode
    {
        Off,
        Floating
    }

    public enum StatsDisplayMode
    {
        Off,
        Compact,
        Full,
        /// <summary>
        /// None and Off are both 0 here too, so code that tests for either one matches the other as
        /// well.
        /// </summary>
        None = Off
    }

    public enum EquityCurveDisplayMode
    {
        Off,
        EmbeddedBelow,
        NewPanel
    }

    public enum AnnotationDetailMode
    {
        Full,
        Compact,
        ResultOnly
    }

    public partial class SollaRex : Indicator
    {
        // ─── Trade state ───

        private enum TradeDirection
        {
            Buy,
            Sell,
            /// <summary>
            /// Long equals Buy (0) and Short equals Sell (1), so either pair of names can be used.
            /// </summary>
            Long = Buy,
            Short = Sell
        }

        private enum ExitReason
        {
            StopLoss,
            TakeProfit,
            BreakEven,
            TrailingStop,
            CandleExit,
            TimeExit,
            /// <summary>
            /// LimitReached is TakeProfit, Trailing is TrailingStop and CEStop is CandleExit.
            /// TimeOut and Forced both equal TimeExit, so the value alone cannot tell a forced exit
            /// from a timed one.
            /// </summary>
            LimitReached = TakeProfit,
            Trailing = TrailingStop,
            CEStop = CandleExit,
            TimeOut = TimeExit,
            Forced = TimeExit
        }

        /// <summary>
        /// The halt and lifecycle state of the simulation. None (0) means free to enter.
        /// </summary>
        private enum HaltReason
        {
            /// <summary>
            /// None is 0, the value a new HaltReason field holds. Idle is the same value.
            /// </summary>
            None,
            Signal,
            EntrySubmitted,
            EntryFilled,
            Protected,
            Open,
            InPosition,
            CorrectingProtection,
            Closing,
            Closed,
            Cancelled,
            Failed,
            DailyMaxLoss,
            MartingaleDebtCap,
            Idle = None,
            /// <summary>
            /// DailyLossLimit is the same value as DailyMaxLoss.
            /// </summary>
            DailyLossLimit = DailyMaxLoss
        }

        private enum AnnotationSource
        {
            Historical,
            Live,
            /// <summary>
            /// Model is the same value as Historical (0).
            /// </summary>
            Model = Historical
        }

        private enum AnnotationStatus
        {
            Signal,
            EntrySubmitted,
            EntryFilled,
            Protected,
            Open,
            Closing,
            Closed,
            Cancelled,
            Error
        }

        private enum PredictivePendingStatus
        {
            Pending,
            Filled,
            Cancelled,
            Expired
        }

        private enum PredictiveCancelReason
        {
            None,
            OppositeBreak,
            SessionEnd,
            RiskLimit,
            Expired,
            SlippageExceeded
        }

        private enum FootprintCheckStatus
        {
            /// <summary>
            /// Pass is 0, so a FootprintCheckStatus that was never assigned reads Pass.
            /// </summary>
            Pass,
            Fail,
            DataNotReady
        }
    }
}
