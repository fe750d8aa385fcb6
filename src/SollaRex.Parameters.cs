/*
 * Declares the user-editable settings of the SollaRex indicator as properties over private fields
 * held elsewhere in the partial class. The Display attribute's GroupName groups them and its Order
 * value sorts them. Most setters follow one pattern: first normalise the incoming value, by
 * swapping a null string for a default time or clamping a number into a range; then compare it
 * with the stored field; then, only on a real change, store it and call a single follow-up method.
 * Which follow-up runs depends on the group. Session times call ResetSessions. Sizing, VWAP,
 * volume/delta and several display inputs call RecalculateValues. Footprint filter inputs call
 * ResetAndRecalculate, marker inputs call ResetFootprintCache, and retry and most display inputs
 * only call RedrawIfPossible. The VWAP zone toggles and the label color and size skip the change
 * check.
 */
namespace ATAS.Indicators
{
    using System;
    using System.ComponentModel;
    using System.ComponentModel.DataAnnotations;
    using System.Drawing;
    using OFT.Attributes;
    using OFT.Rendering.Context;
    using OFT.Rendering.Tools;

    public partial class SollaRex : Indicator
    {

        // ---- Trading Sessions User Inputs ----

        [Display(Name = "Enable Session 1", GroupName = "Trading Sessions (GMT+8)", Order = 40)]
        [Parameter]
        public bool Session1Enabled
        {
            // Session toggles compare the raw bool and call ResetSessions only when the value
            // flips, so assigning the current value again causes no reset.
            get => this.session1Enabled;
            set { if (value != this.session1Enabled) { this.session1Enabled = value; this.ResetSessions(); } }
        }

        /// <summary>
        /// The time string is stored as typed; nothing here parses or checks the HH:mm format, and
        /// a null falls back to a default time. The comparison runs on the raw value, and null
        /// always differs from a non-null field. So assigning null while the field already holds
        /// the default still counts as a change: it stores the default again and calls
        /// ResetSessions.
        /// </summary>
        [Display(Name = "Session 1 Start (HH:mm)", GroupName = "Trading Sessions (GMT+8)", Order = 41)]
        [Parameter]
        public string Session1Start
        {
            get => this.session1Start;
            // Equality here is plain string equality, so "9:30" and "09:30" count as different
            // values, and switching between them triggers a reset even though they name the same
            // time.
            set { if (value != this.session1Start) { this.session1Start = value ?? "21:30"; this.ResetSessions(); } }
        }

        [Display(Name = "Session 1 End (HH:mm)", GroupName = "Trading Sessions (GMT+8)", Order = 42)]
        [Parameter]
        public string Session1End
        {
            get => this.session1End;
            // Nothing requires End to be later than Start, or the sessions to stay apart. The
            // Session 1 defaults of 21:30 to 04:00 already span midnight.
            set { if (value != this.session1End) { this.session1End = value ?? "04:00"; this.ResetSessions(); } }
        }

        [Display(Name = "Enable Session 2", GroupName = "Trading Sessions (GMT+8)", Order = 43)]
        [Parameter]
        public bool Session2Enabled
        {
            get => this.session2Enabled;
            set { if (value != this.session2Enabled) { this.session2Enabled = value; this.ResetSessions(); } }
        }

        /// <summary>
        /// Session 2 repeats the Session 1 pattern, with null falling back to 09:30 for the start
        /// and 16:00 for the end. Each field is compared and reset on its own, so editing start and
        /// end calls ResetSessions twice.
        /// </summary>
        [Display(Name = "Session 2 Start (HH:mm)", GroupName = "Trading Sessions (GMT+8)", Order = 44)]
        [Parameter]
        public string Session2Start
        {
            get => this.session2Start;
            set { if (value != this.session2Start) { this.session2Start = value ?? "09:30"; this.ResetSessions(); } }
        }

        [Display(Name = "Session 2 End (HH:mm)", GroupName = "Trading Sessions (GMT+8)", Order = 45)]
        [Parameter]
        public string Session2End
        {
            get => this.session2End;
            set { if (value != this.session2End) { this.session2End = value ?? "16:00"; this.ResetSessions(); } }
        }

        [Display(Name = "Enable Session 3", GroupName = "Trading Sessions (GMT+8)", Order = 46)]
        [Parameter]
        public bool Session3Enabled
        {
            get => this.session3Enabled;
            set { if (value != this.session3Enabled) { this.session3Enabled = value; this.ResetSessions(); } }
        }

        /// <summary>
        /// Session 3 defaults to 00:00 for the start and 08:00 for the end. Its times can overlap
        /// Session 1's default 21:30 to 04:00, and no setter here checks for overlap between
        /// sessions.
        /// </summary>
        [Display(Name = "Session 3 Start (HH:mm)", GroupName = "Trading Sessions (GMT+8)", Order = 47)]
        [Parameter]
        public string Session3Start
        {
            get => this.session3Start;
            set { if (value != this.session3Start) { this.session3Start = value ?? "00:00"; this.ResetSessions(); } }
        }

        [Display(Name = "Session 3 End (HH:mm)", GroupName = "Trading Sessions (GMT+8)", Order = 48)]
        [Parameter]
        public string Session3End
        {
            get => this.session3End;
            set { if (value != this.session3End) { this.session3End = value ?? "08:00"; this.ResetSessions(); } }
        }

        // ---- Position Sizing User Inputs ----

        [Display(Name = "Position Sizing Mode", GroupName = "Position Sizing", Order = 50)]
        [Parameter]
        public SizingMode SizingMode
        {
            get => this.sizingMode;
            // The sizing mode is an enum and is not range-checked. Any change calls
            // RecalculateValues, the same follow-up every input in the sizing group uses.
            set { if (value != this.sizingMode) { this.sizingMode = value; this.RecalculateValues(); } }
        }

        [Display(Name = "Kelly Lookback Trades", GroupName = "Position Sizing", Order = 51)]
        [Parameter]
        public int KellyLookbackTrades
        {
            get => this.kellyLookbackTrades;
            // Clamped to at least 2 before the comparison, so 0 or 1 becomes 2. Assigning 1 while
            // the field already holds 2 therefore stores nothing and triggers no recalculation.
            set { int v = value < 2 ? 2 : value; if (v != this.kellyLookbackTrades) { this.kellyLookbackTrades = v; this.RecalculateValues(); } }
        }

        [Display(Name = "Kelly Max Risk % of Capital", GroupName = "Position Sizing", Order = 52)]
        [Parameter]
        public decimal KellyMaxRiskPct
        {
            get => this.kellyMaxRiskPct;
            // A zero or negative value becomes 0.1, so -3 stores 0.1. There is no upper cap, so a
            // value above 100 is accepted as given.
            set { decimal v = value <= 0 ? 0.1m : value; if (v != this.kellyMaxRiskPct) { this.kellyMaxRiskPct = v; this.RecalculateValues(); } }
        }

        [Display(Name = "Max Martingale Lots", GroupName = "Position Sizing", Order = 53)]
        [Parameter]
        public int MaxMartingaleLots
        {
            get => this.maxMartingaleLots;
            // At least one lot is kept, so 0 and -5 both store 1. There is no upper cap.
            set { int v = value < 1 ? 1 : value; if (v != this.maxMartingaleLots) { this.maxMartingaleLots = v; this.RecalculateValues(); } }
        }

        [Display(Name = "Max Martingale Debt $", GroupName = "Position Sizing", Order = 54)]
        [Parameter]
        public decimal MaxMartingaleDebtUsd
        {
            get => this.maxMartingaleDebtUsd;
            // A negative debt limit becomes 0. A limit of 0 is accepted and stored unchanged.
            set { decimal v = value < 0 ? 0 : value; if (v != this.maxMartingaleDebtUsd) { this.maxMartingaleDebtUsd = v; this.RecalculateValues(); } }
        }

        [Display(Name = "Kelly Can Skip Trade", GroupName = "Position Sizing", Order = 55)]
        [Parameter]
        public bool KellyCanSkipTrade
        {
            get => this.kellyCanSkipTrade;
            // A plain bool compare; it triggers RecalculateValues only when the value flips.
            set { if (value != this.kellyCanSkipTrade) { this.kellyCanSkipTrade = value; this.RecalculateValues(); } }
        }

        // ---- VWAP Filter User Inputs ----

        [Display(Name = "Enable VWAP Zone Filter", GroupName = "VWAP Filter", Order = 60)]
        [Parameter]
        public bool EnableVwapFilter
        {
            get => this.enableVwapFilter;
            // Turning the zone filter on or off recalculates, but does not touch band visibility;
            // only ShowVwap does that.
            set { if (value != this.enableVwapFilter) { this.enableVwapFilter = value; this.RecalculateValues(); } }
        }

        [Display(Name = "Show VWAP + Bands", GroupName = "VWAP Filter", Order = 61)]
        [Parameter]
        public bool ShowVwap
        {
            get => this.showVwap;
            // UpdateBandVisibility runs before RecalculateValues, so band visibility is updated
            // first, then the recalculation follows.
            set { if (value != this.showVwap) { this.showVwap = value; this.UpdateBandVisibility(); this.RecalculateValues(); } }
        }

        [Display(Name = "Session Start (HH:mm GMT+8)", GroupName = "VWAP Filter", Order = 62)]
        [Parameter]
        public string VwapSessionStart
        {
            get => this.vwapSessionStart;
            // These VWAP times are separate from the trading session fields above. They call
            // RecalculateValues instead of ResetSessions, so editing them does not touch the
            // session state. A null start becomes 21:30, the same default as Session 1's start.
            set { if (value != this.vwapSessionStart) { this.vwapSessionStart = value ?? "21:30"; this.RecalculateValues(); } }
        }

        [Display(Name = "Session End (HH:mm GMT+8)", GroupName = "VWAP Filter", Order = 63)]
        [Parameter]
        public string VwapSessionEnd
        {
            get => this.vwapSessionEnd;
            // A null end becomes 04:00. As with the sessions, the format is not checked, and an
            // end earlier than the start is accepted.
            set { if (value != this.vwapSessionEnd) { this.vwapSessionEnd = value ?? "04:00"; this.RecalculateValues(); } }
        }

        [Display(Name = "SD Level 1 (σ)", GroupName = "VWAP Filter", Order = 64)]
        [Parameter]
        public decimal VwapStdLevel1
        {
            get => this.vwapStdLevel1;
            // Each σ level is clamped on its own: zero or negative becomes 0.01, so -1 stores 0.01
            // and 0 stores 0.01. Nothing keeps Level 1 below Level 2 below Level 3, so the three
            // can be entered in any order.
            set { decimal v = value <= 0 ? 0.01m : value; if (v != this.vwapStdLevel1) { this.vwapStdLevel1 = v; this.RecalculateValues(); } }
        }

        [Display(Name = "SD Level 2 (σ)", GroupName = "VWAP Filter", Order = 65)]
        [Parameter]
        public decimal VwapStdLevel2
        {
            get => this.vwapStdLevel2;
            // Same clamp as Level 1: a non-positive value becomes 0.01, and there is no upper
            // bound.
            set { decimal v = value <= 0 ? 0.01m : value; if (v != this.vwapStdLevel2) { this.vwapStdLevel2 = v; this.RecalculateValues(); } }
        }

        [Display(Name = "SD Level 3 (σ)", GroupName = "VWAP Filter", Order = 66)]
        [Parameter]
        public decimal VwapStdLevel3
        {
            get => this.vwapStdLevel3;
            // Same clamp as the other levels. Entering the same number as Level 2 is accepted.
            set { decimal v = value <= 0 ? 0.01m : value; if (v != this.vwapStdLevel3) { this.vwapStdLevel3 = v; this.RecalculateValues(); } }
        }

        [Display(Name = "VWAP Zone Tolerance (σ, for Range Chart)", GroupName = "VWAP Filter", Order = 67)]
        [Parameter]
        public decimal VwapZoneTolerance
        {
            get => this.vwapZoneTolerance;
            // The tolerance may be 0 but not negative, so -0.5 stores 0. There is no upper bound.
            set { decimal v = value < 0 ? 0 : value; if (v != this.vwapZoneTolerance) { this.vwapZoneTolerance = v; this.RecalculateValues(); } }
        }

        // ---- VWAP Zones ----

        [Display(Name = "+Inner Long", GroupName = "VWAP Zones", Order = 70)]
        [Parameter] public bool VwapPlusInnerLong { get => this.vwapPlusInnerLong; set { this.vwapPlusInnerLong = value; this.RecalculateValues(); } }

        /// <summary>
        /// The sixteen zone toggles in this group are named by band, sign and direction, and none
        /// of them has a change check. Every assignment, even of the current value, stores it and
        /// calls RecalculateValues.
        /// </summary>
        [Display(Name = "+Inner Short", GroupName = "VWAP Zones", Order = 71)]
        [Parameter] public bool VwapPlusInnerShort { get => this.vwapPlusInnerShort; set { this.vwapPlusInnerShort = value; this.RecalculateValues(); } }

        [Display(Name = "-Inner Long", GroupName = "VWAP Zones", Order = 72)]
        [Parameter] public bool VwapMinusInnerLong { get => this.vwapMinusInnerLong; set { this.vwapMinusInnerLong = value; this.RecalculateValues(); } }

        [Display(Name = "-Inner Short", GroupName = "VWAP Zones", Order = 73)]
        [Parameter] public bool VwapMinusInnerShort { get => this.vwapMinusInnerShort; set { this.vwapMinusInnerShort = value; this.RecalculateValues(); } }

        /// <summary>
        /// The Order values run from 70 to 85, one per toggle in declaration order, so the grid
        /// lists the zones as written here.
        /// </summary>
        [Display(Name = "+1-2σ Long", GroupName = "VWAP Zones", Order = 74)]
        [Parameter] public bool VwapPlus12Long { get => this.vwapPlus12Long; set { this.vwapPlus12Long = value; this.RecalculateValues(); } }

        [Display(Name = "+1-2σ Short", GroupName = "VWAP Zones", Order = 75)]
        [Parameter] public bool VwapPlus12Short { get => this.vwapPlus12Short; set { this.vwapPlus12Short = value; this.RecalculateValues(); } }

        [Display(Name = "-1-2σ Long", GroupName = "VWAP Zones", Order = 76)]
        [Parameter] public bool VwapMinus12Long { get => this.vwapMinus12Long; set { this.vwapMinus12Long = value; this.RecalculateValues(); } }

        [Display(Name = "-1-2σ Short", GroupName = "VWAP Zones", Order = 77)]
        [Parameter] public bool VwapMinus12Short { get => this.vwapMinus12Short; set { this.vwapMinus12Short = value; this.RecalculateValues(); } }

        [Display(Name = "+2-3σ Long", GroupName = "VWAP Zones", Order = 78)]
        [Parameter] public bool VwapPlus23Long { get => this.vwapPlus23Long; set { this.vwapPlus23Long = value; this.RecalculateValues(); } }

        [Display(Name = "+2-3σ Short", GroupName = "VWAP Zones", Order = 79)]
        [Parameter] public bool VwapPlus23Short { get => this.vwapPlus23Short; set { this.vwapPlus23Short = value; this.RecalculateValues(); } }

        [Display(Name = "-2-3σ Long", GroupName = "VWAP Zones", Order = 80)]
        [Parameter] public bool VwapMinus23Long { get => this.vwapMinus23Long; set { this.vwapMinus23Long = value; this.RecalculateValues(); } }

        [Display(Name = "-2-3σ Short", GroupName = "VWAP Zones", Order = 81)]
        [Parameter] public bool VwapMinus23Short { get => this.vwapMinus23Short; set { this.vwapMinus23Short = value; this.RecalculateValues(); } }

        [Display(Name = "+Beyond Long", GroupName = "VWAP Zones", Order = 82)]
        [Parameter] public bool VwapPlusBeyondLong { get => this.vwapPlusBeyondLong; set { this.vwapPlusBeyondLong = value; this.RecalculateValues(); } }

        [Display(Name = "+Beyond Short", GroupName = "VWAP Zones", Order = 83)]
        [Parameter] public bool VwapPlusBeyondShort { get => this.vwapPlusBeyondShort; set { this.vwapPlusBeyondShort = value; this.RecalculateValues(); } }

        [Display(Name = "-Beyond Long", GroupName = "VWAP Zones", Order = 84)]
        [Parameter] public bool VwapMinusBeyondLong { get => this.vwapMinusBeyondLong; set { this.vwapMinusBeyondLong = value; this.RecalculateValues(); } }

        /// <summary>
        /// The last toggle, at Order 85. Like the others, it recalculates on every assignment.
        /// </summary>
        [Display(Name = "-Beyond Short", GroupName = "VWAP Zones", Order = 85)]
        [Parameter] public bool VwapMinusBeyondShort { get => this.vwapMinusBeyondShort; set { this.vwapMinusBeyondShort = value; this.RecalculateValues(); } }

        // ---- Footprint Volume & Delta Filters ----

        [Display(Name = "Enable Volume Filter", GroupName = "Volume & Delta", Order = 90)]
        [Parameter]
        public bool EnableVolumeFilter
        {
            get => this.enableVolumeFilter;
            // Toggling the volume filter recalculates, but leaves MinTotalVolume as it is.
            set { if (value != this.enableVolumeFilter) { this.enableVolumeFilter = value; this.RecalculateValues(); } }
        }

        [Display(Name = "Min Total Volume (bars 1-5)", GroupName = "Volume & Delta", Order = 91)]
        [Parameter]
        public decimal MinTotalVolume
        {
            get => this.minTotalVolume;
            // A negative minimum becomes 0, so 0 is the lowest threshold the setter stores. There
            // is no upper bound.
            set { decimal v = value < 0 ? 0 : value; if (v != this.minTotalVolume) { this.minTotalVolume = v; this.RecalculateValues(); } }
        }

        [Display(Name = "Enable Delta Long Filter", GroupName = "Volume & Delta", Order = 92)]
        [Parameter]
        public bool EnableDeltaLongFilter
        {
            get => this.enableDeltaLongFilter;
            // The long delta filter has its own toggle, separate from the short one. Each
            // recalculates only on a real change.
            set { if (value != this.enableDeltaLongFilter) { this.enableDeltaLongFilter = value; this.RecalculateValues(); } }
        }

        [Display(Name = "Delta Long Min Threshold (e.g. +500)", GroupName = "Volume & Delta", Order = 93)]
        [Parameter]
        public decimal DeltaLongMinThreshold
        {
            get => this.deltaLongMinThreshold;
            // The delta thresholds are stored without any clamp or sign check. A value of either
            // sign is accepted, so a long minimum of -500 is stored as -500.
            set { if (value != this.deltaLongMinThreshold) { this.deltaLongMinThreshold = value; this.RecalculateValues(); } }
        }

        [Display(Name = "Enable Delta Short Filter", GroupName = "Volume & Delta", Order = 94)]
        [Parameter]
        public bool EnableDeltaShortFilter
        {
            get => this.enableDeltaShortFilter;
            set { if (value != this.enableDeltaShortFilter) { this.enableDeltaShortFilter = value; this.RecalculateValues(); } }
        }

        [Display(Name = "Delta Short Max Threshold (e.g. -500)", GroupName = "Volume & Delta", Order = 95)]
        [Parameter]
        public decimal DeltaShortMaxThreshold
        {
            get => this.deltaShortMaxThreshold;
            // Like the long threshold, any decimal is accepted, including positive numbers, and a
            // change calls RecalculateValues.
            set { if (value != this.deltaShortMaxThreshold) { this.deltaShortMaxThreshold = value; this.RecalculateValues(); } }
        }

        // ---- Footprint Order Flow Filters ----

        [Display(Name = "Footprint Filter Mode", GroupName = "Footprint Filters", Order = 130)]
        [Parameter]
        public FootprintFilterMode FootprintFilterMode
        {
            get => this.footprintFilterMode;
            // Footprint filter inputs call ResetAndRecalculate rather than RecalculateValues when
            // they change.
            set { if (value != this.footprintFilterMode) { this.footprintFilterMode = value; this.ResetAndRecalculate(); } }
        }

        [Display(Name = "Imbalance Ratio %", GroupName = "Footprint Filters", Order = 131)]
        [Parameter]
        public decimal ImbalanceRatioPct
        {
            get => this.imbalanceRatioPct;
            // The ratio is floored at 100, so 50 stores 100 and 250 stays 250. There is no upper
            // cap.
            set { decimal v = value < 100m ? 100m : value; if (v != this.imbalanceRatioPct) { this.imbalanceRatioPct = v; this.ResetAndRecalculate(); } }
        }

        [Display(Name = "Min Imbalance Volume", GroupName = "Footprint Filters", Order = 132)]
        [Parameter]
        public decimal MinImbalanceVolume
        {
            get => this.minImbalanceVolume;
            // A negative minimum becomes 0, and a change calls ResetAndRecalculate.
            set { decimal v = value < 0 ? 0 : value; if (v != this.minImbalanceVolume) { this.minImbalanceVolume = v; this.ResetAndRecalculate(); } }
        }

        [Display(Name = "Stacked Imbalance Levels", GroupName = "Footprint Filters", Order = 142)]
        [Range(1, 20)]
        [Parameter]
        public int StackedImbalanceLevels
        {
            get => this.stackedImbalanceLevels;
            set
            {
                // Clamped to 1..20 with Min and then Max, matching the Range attribute, so 0 gives
                // 1 and 25 gives 20. Its Order of 142 places it after Footprint Fail Open (141) in
                // the grid, even though it is declared earlier.
                int v = Math.Max(1, Math.Min(20, value));
                // The early return compares the clamped value, so entering 25 while 20 is stored
                // changes nothing.
                if (v == this.stackedImbalanceLevels) return;
                this.stackedImbalanceLevels = v;
                this.ResetAndRecalculate();
            }
        }

        [Display(Name = "Imbalance Lookback Bars", GroupName = "Footprint Filters", Order = 134)]
        [Parameter]
        public int ImbalanceLookbackBars
        {
            get => this.imbalanceLookbackBars;
            // The lookback is at least one bar: 0 or -3 store 1. There is no upper limit.
            set { int v = value < 1 ? 1 : value; if (v != this.imbalanceLookbackBars) { this.imbalanceLookbackBars = v; this.ResetAndRecalculate(); } }
        }

        [Display(Name = "Absorption Lookback Bars", GroupName = "Footprint Filters", Order = 135)]
        [Parameter]
        public int AbsorptionLookbackBars
        {
            get => this.absorptionLookbackBars;
            // Same floor of one bar as the imbalance lookback. A change calls ResetAndRecalculate.
            set { int v = value < 1 ? 1 : value; if (v != this.absorptionLookbackBars) { this.absorptionLookbackBars = v; this.ResetAndRecalculate(); } }
        }

        [Display(Name = "Absorption Edge %", GroupName = "Footprint Filters", Order = 136)]
        [Parameter]
        public decimal AbsorptionEdgePct
        {
            get => this.absorptionEdgePct;
            set
            {
                // A non-positive input does not clamp to a lower bound; it resets to 25. An input
                // above 50 caps at 50. So -5 gives 25, 0 gives 25, 30 stays 30 and 80 gives 50.
                decimal v = value <= 0m ? 25m : value > 50m ? 50m : value;
                if (v != this.absorptionEdgePct) { this.absorptionEdgePct = v; this.ResetAndRecalculate(); }
            }
        }

        [Display(Name = "Min Absorption Volume", GroupName = "Footprint Filters", Order = 137)]
        [Parameter]
        public decimal MinAbsorptionVolume
        {
            get => this.minAbsorptionVolume;
            // A negative volume becomes 0. There is no upper bound.
            set { decimal v = value < 0m ? 0m : value; if (v != this.minAbsorptionVolume) { this.minAbsorptionVolume = v; this.ResetAndRecalculate(); } }
        }

        [Display(Name = "Absorption Close Reject %", GroupName = "Footprint Filters", Order = 138)]
        [Parameter]
        public decimal AbsorptionCloseRejectPct
        {
            get => this.absorptionCloseRejectPct;
            // Clamped to 0..100: -10 stores 0, 150 stores 100 and 40 stays 40.
            set { decimal v = value < 0m ? 0m : value > 100m ? 100m : value; if (v != this.absorptionCloseRejectPct) { this.absorptionCloseRejectPct = v; this.ResetAndRecalculate(); } }
        }

        [Display(Name = "Use Delta Confirm For Absorption", GroupName = "Footprint Filters", Order = 139)]
        [Parameter]
        public bool UseDeltaConfirmForAbsorption
        {
            get => this.useDeltaConfirmForAbsorption;
            // A plain bool compare; a change calls ResetAndRecalculate.
            set { if (value != this.useDeltaConfirmForAbsorption) { this.useDeltaConfirmForAbsorption = value; this.ResetAndRecalculate(); } }
        }

        [Display(Name = "Show Footprint Markers", GroupName = "Footprint Filters", Order = 140)]
        [Parameter]
        public bool ShowFootprintMarkers
        {
            get => this.showFootprintMarkers;
            // Marker visibility calls only ResetFootprintCache, not ResetAndRecalculate or
            // RecalculateValues.
            set { if (value != this.showFootprintMarkers) { this.showFootprintMarkers = value; this.ResetFootprintCache(); } }
        }

        [Display(Name = "Footprint Fail Open", GroupName = "Footprint Filters", Order = 141)]
        [Parameter]
        public bool FootprintFailOpen
        {
            get => this.footprintFailOpen;
            // Fail-open changes call ResetAndRecalculate, like the other footprint filter inputs.
            set { if (value != this.footprintFailOpen) { this.footprintFailOpen = value; this.ResetAndRecalculate(); } }
        }

        // ---- Footprint retry controls ----

        [Display(Name = "FP Marker Lookback Bars", GroupName = "Footprint Filters", Order = 180)]
        [Range(0, 100000)]
        [Parameter]
        public int FootprintMarkerLookbackBars
        {
            get => this.footprintMarkerLookbackBars;
            set
            {
                // The code enforces only the lower bound, turning negatives into 0. The Range
                // attribute's upper limit of 100000 is not applied by this setter, so larger
                // values are stored as given.
                int v = Math.Max(0, value);
                if (this.footprintMarkerLookbackBars == v) return;
                this.footprintMarkerLookbackBars = v;
                // Like the marker toggle, a lookback change calls ResetFootprintCache only.
                this.ResetFootprintCache();
            }
        }

        [Display(Name = "Enable Fast Footprint Retry", GroupName = "Footprint Filters", Order = 181)]
        [Parameter]
        public bool EnableFastFootprintRetry
        {
            get => this.enableFastFootprintRetry;
            set
            {
                // The retry and delayed-entry controls from here on compare, store and call only
                // RedrawIfPossible. None of them triggers a recalculation or a cache reset.
                if (this.enableFastFootprintRetry == value) return;
                this.enableFastFootprintRetry = value;
                this.RedrawIfPossible();
            }
        }

        [Display(Name = "Footprint Retry Interval Ms", GroupName = "Footprint Filters", Order = 182)]
        [Range(50, 5000)]
        [Parameter]
        public int FootprintRetryIntervalMs
        {
            get => this.footprintRetryIntervalMs;
            set
            {
                // Clamped to 50..5000 ms, matching the Range attribute: 10 stores 50, 9000 stores
                // 5000 and 200 stays 200.
                int v = Math.Max(50, Math.Min(5000, value));
                if (this.footprintRetryIntervalMs == v) return;
                this.footprintRetryIntervalMs = v;
                this.RedrawIfPossible();
            }
        }

        [Display(Name = "Max Footprint Retry Count", GroupName = "Footprint Filters", Order = 183)]
        [Range(1, 100)]
        [Parameter]
        public int MaxFootprintRetryCount
        {
            get => this.maxFootprintRetryCount;
            set
            {
                // Clamped to 1..100, so 0 stores 1 and 150 stores 100.
                int v = Math.Max(1, Math.Min(100, value));
                if (this.maxFootprintRetryCount == v) return;
                this.maxFootprintRetryCount = v;
                this.RedrawIfPossible();
            }
        }

        [Display(Name = "Max Delayed Entry Bars", GroupName = "Footprint Filters", Order = 184)]
        [Range(0, 10)]
        [Parameter]
        public int MaxDelayedEntryBars
        {
            get => this.maxDelayedEntryBars;
            set
            {
                // Clamped to 0..10. A value of 0 is accepted and stored as given.
                int v = Math.Max(0, Math.Min(10, value));
                if (this.maxDelayedEntryBars == v) return;
                this.maxDelayedEntryBars = v;
                this.RedrawIfPossible();
            }
        }

        [Display(Name = "Footprint Retry Recent Bars", GroupName = "Footprint Filters", Order = 185)]
        [Range(1, 50)]
        [Parameter]
        public int FootprintRetryRecentBars
        {
            get => this.footprintRetryRecentBars;
            set
            {
                // Clamped to 1..50: 0 stores 1 and 60 stores 50.
                int v = Math.Max(1, Math.Min(50, value));
                if (this.footprintRetryRecentBars == v) return;
                this.footprintRetryRecentBars = v;
                this.RedrawIfPossible();
            }
        }

        [Display(Name = "Draw Delayed Footprint Markers", GroupName = "Footprint Filters", Order = 187)]
        [Parameter]
        public bool DrawDelayedFootprintMarkers
        {
            get => this.drawDelayedFootprintMarkers;
            set
            {
                // Its Order of 187 sorts it after TreatEmptyClusterAsDataNotReady (186), which is
                // declared below it.
                if (this.drawDelayedFootprintMarkers == value) return;
                this.drawDelayedFootprintMarkers = value;
                this.RedrawIfPossible();
            }
        }

        [Display(Name = "Empty Cluster = Data Not Ready", GroupName = "Footprint Filters", Order = 186)]
        [Parameter]
        public bool TreatEmptyClusterAsDataNotReady
        {
            get => this.treatEmptyClusterAsDataNotReady;
            set
            {
                // A plain bool compare; a change calls only RedrawIfPossible.
                if (this.treatEmptyClusterAsDataNotReady == value) return;
                this.treatEmptyClusterAsDataNotReady = value;
                this.RedrawIfPossible();
            }
        }

        [Display(Name = "Allow Delayed Footprint Entry", GroupName = "Footprint Filters", Order = 188)]
        [Parameter]
        public bool AllowDelayedFootprintEntry
        {
            get => this.allowDelayedFootprintEntry;
            set
            {
                // This toggle is stored independently of MaxDelayedEntryBars. Neither setter
                // changes the other.
                if (this.allowDelayedFootprintEntry == value) return;
                this.allowDelayedFootprintEntry = value;
                this.RedrawIfPossible();
            }
        }

        [Display(Name = "Max Delayed Entry Deviation Ticks", GroupName = "Footprint Filters", Order = 189)]
        [Range(0, 100)]
        [Parameter]
        public int MaxDelayedEntryDeviationTicks
        {
            get => this.maxDelayedEntryDeviationTicks;
            set
            {
                // Clamped to 0..100 ticks: -2 stores 0 and 120 stores 100.
                int v = Math.Max(0, Math.Min(100, value));
                if (this.maxDelayedEntryDeviationTicks == v) return;
                this.maxDelayedEntryDeviationTicks = v;
                this.RedrawIfPossible();
            }
        }

        // ---- Display Settings ----

        [Display(Name = "Stats Window", GroupName = "Display", Description = "Show stats as floating window instead of chart overlay", Order = 5)]
        [Parameter]
        public StatsWindowMode StatsWindowMode
        {
            get => this.statsWindowMode;
            set
            {
                // A window mode change calls DispatchChartRefresh and then RedrawIfPossible. It is
                // the only setter here that calls DispatchChartRefresh.
                if (this.statsWindowMode == value) return;
                this.statsWindowMode = value;
                this.DispatchChartRefresh();
                this.RedrawIfPossible();
            }
        }

        [Display(Name = "Stats Display Mode", GroupName = "Display", Order = 10)]
        [Parameter]
        public StatsDisplayMode StatsDisplayMode
        {
            get => this.statsDisplayMode;
            set
            {
                // A plain enum compare; a change calls only RedrawIfPossible.
                if (this.statsDisplayMode == value) return;
                this.statsDisplayMode = value;
                this.RedrawIfPossible();
            }
        }

        /// <summary>
        /// LabelColor and LabelSize are plain field assignments, with no clamp, no change check and
        /// no follow-up call. So LabelSize accepts 0 or negative values, and neither edit forces a
        /// redraw.
        /// </summary>
        [Display(Name = "Label Color", GroupName = "Display", Order = 100)]
        [Parameter]
        public Color LabelColor { get => this.labelColor; set => this.labelColor = value; }

        [Display(Name = "Label Font Size", GroupName = "Display", Order = 101)]
        [Parameter]
        public int LabelSize { get => this.labelSize; set => this.labelSize = value; }

        [Display(Name = "Equity Curve", GroupName = "Display", Order = 102)]
        [Parameter]
        public EquityCurveDisplayMode EquityCurveDisplay
        {
            get => this.equityCurveDisplay;
            // EquityCurveDisplay calls UpdatePanelVisibility before RecalculateValues, the same
            // order ShowTradeLines uses.
            set { if (value != this.equityCurveDisplay) { this.equityCurveDisplay = value; this.UpdatePanelVisibility(); this.RecalculateValues(); } }
        }

        [Display(Name = "Line Length (bars)", GroupName = "Display", Order = 111)]
        [Parameter]
        public int LineLength
        {
            get => this.lineLength;
            // The line length is at least one bar, so 0 stores 1. There is no upper bound.
            set { int v = value < 1 ? 1 : value; if (v != this.lineLength) { this.lineLength = v; this.RecalculateValues(); } }
        }

        [Display(Name = "Trade Line Width", GroupName = "Display", Order = 110)]
        [Parameter]
        public int TradeLineWidth
        {
            get => this.tradeLineWidth;
            // The width is clamped to 1..5, so 0 stores 1 and 8 stores 5. On a change,
            // ApplySeriesColors runs before RecalculateValues.
            set { int v = value < 1 ? 1 : value > 5 ? 5 : value; if (v != this.tradeLineWidth) { this.tradeLineWidth = v; ApplySeriesColors(); this.RecalculateValues(); } }
        }

        [Display(Name = "Show Trade Lines", GroupName = "Display", Order = 112)]
        [Parameter]
        public bool ShowTradeLines
        {
            get => this.showTradeLines;
            // Shares the UpdatePanelVisibility-then-RecalculateValues sequence with
            // EquityCurveDisplay.
            set { if (value != this.showTradeLines) { this.showTradeLines = value; this.UpdatePanelVisibility(); this.RecalculateValues(); } }
        }

        [Display(Name = "Show Trade Labels", GroupName = "Display", Order = 113)]
        [Parameter]
        public bool ShowTradeLabels
        {
            get => this.showTradeLabels;
            // The label and trade-card toggles call only RedrawIfPossible when they flip.
            set { if (value != this.showTradeLabels) { this.showTradeLabels = value; this.RedrawIfPossible(); } }
        }

        [Display(Name = "Show Historical Trade Cards", GroupName = "Display", Order = 114)]
        [Parameter]
        public bool ShowHistoricalTradeCards
        {
            get => this.showHistoricalTradeCards;
            set { if (value != this.showHistoricalTradeCards) { this.showHistoricalTradeCards = value; this.RedrawIfPossible(); } }
        }

        [Display(Name = "Show Live Trade Cards", GroupName = "Display", Order = 115)]
        [Parameter]
        public bool ShowLiveTradeCards
        {
            get => this.showLiveTradeCards;
            set { if (value != this.showLiveTradeCards) { this.showLiveTradeCards = value; this.RedrawIfPossible(); } }
        }

        [Display(Name = "Show Open Trade Cards", GroupName = "Display", Order = 116)]
        [Parameter]
        public bool ShowOpenTradeCards
        {
            get => this.showOpenTradeCards;
            set { if (value != this.showOpenTradeCards) { this.showOpenTradeCards = value; this.RedrawIfPossible(); } }
        }

        [Display(Name = "Show Closed Trade Cards", GroupName = "Display", Order = 117)]
        [Parameter]
        public bool ShowClosedTradeCards
        {
            get => this.showClosedTradeCards;
            set { if (value != this.showClosedTradeCards) { this.showClosedTradeCards = value; this.RedrawIfPossible(); } }
        }

        [Display(Name = "Max Visible Trade Cards", GroupName = "Display", Order = 118)]
        [Parameter]
        public int MaxVisibleTradeCards
        {
            get => this.maxVisibleTradeCards;
            // A negative limit becomes 0, so 0 is accepted. There is no upper cap.
            set { int v = value < 0 ? 0 : value; if (v != this.maxVisibleTradeCards) { this.maxVisibleTradeCards = v; this.RedrawIfPossible(); } }
        }
    }
}
