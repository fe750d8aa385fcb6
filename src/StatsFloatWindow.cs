/*
 * Shows a borderless, always-on-top WPF window with a scrolling list of label/value statistics
 * above a small equity-curve chart. The constructor builds the whole visual tree once and keeps
 * references to the rows panel, the chart canvas and the label text blocks. UpdateStats is the
 * only public entry after construction: it stores its inputs, rebuilds every row and redraws the
 * curve from scratch. The header buttons only invoke callbacks supplied by the caller, so the
 * caller decides what each one does. All windows share the same frozen static brushes.
 */
namespace ATAS.Indicators
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Shapes;
    using Window = System.Windows.Window;

    public sealed class StatsFloatWindow : Window
    {
        /// <summary>
        /// Built once for the type by B and frozen, so every instance can share them without
        /// copying.
        /// </summary>
        private static readonly Brush clrBg     = B("#0D1117");
        private static readonly Brush clrHdr    = B("#161B22");
        private static readonly Brush clrMuted  = B("#8B949E");
        private static readonly Brush clrFg     = B("#E6EDF3");
        private static readonly Brush clrAccent = B("#58A6FF");
        private static readonly Brush clrRed    = B("#FF5252");
        private static readonly Brush clrBorder = B("#21262D");
        private static readonly Brush clrLine   = B("#30363D");

        /// <summary>
        /// Header button callbacks. They are never null after construction, so the click handlers
        /// can call them directly.
        /// </summary>
        private readonly Action requestCompact;
        private readonly Action requestFull;
        private readonly Action requestOffAndClose;
        private readonly TextBlock headerTitle;
        private readonly StackPanel rowsPanel;
        private readonly Canvas chartCanvas;
        private readonly TextBlock eqStart;
        private readonly TextBlock eqEnd;
        private readonly TextBlock eqPnL;

        /// <summary>
        /// These hold the last values passed to UpdateStats; each call replaces them all before
        /// redrawing.
        /// </summary>
        private List<double> equityData = new List<double>();
        private int totalTrades;
        private string timeSpan = "";
        private double currentPnL;
        private double initialCapital;

        public StatsFloatWindow(string title, Action requestCompact, Action requestFull, Action requestOffAndClose)
        {
            // Null callbacks become no-op delegates so a click never invokes null. The close
            // button falls back to closing this window.
            this.requestCompact = requestCompact ?? delegate { };
            this.requestFull = requestFull ?? delegate { };
            this.requestOffAndClose = requestOffAndClose ?? new Action(this.Close);

            this.Title = title;
            this.Width = 340;
            this.Height = 560;
            // With no system chrome, the custom header must provide dragging and closing. WPF
            // throws if AllowsTransparency is true while WindowStyle is anything but None.
            this.WindowStyle = WindowStyle.None;
            this.AllowsTransparency = true;
            this.Background = clrBg;
            this.Topmost = true;
            this.ResizeMode = ResizeMode.CanResizeWithGrip;
            this.ShowInTaskbar = false;

            // The layout has four rows: a 32px header, a star row for the statistics that takes
            // all spare height, a 1px separator and a fixed 160px chart area. Resizing the window
            // changes only the statistics row.
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(160) });

            var header = new Border { Background = clrHdr, Height = 32 };
            // DragMove throws unless the left button is down, so the press state is checked first.
            header.MouseLeftButtonDown += (_, e) => { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); };

            // LastChildFill is false so the title docks left and the buttons dock right without
            // either stretching into the gap.
            var hdrPanel = new DockPanel { LastChildFill = false, Margin = new Thickness(8, 0, 6, 0) };
            this.headerTitle = new TextBlock
            {
                Text = title,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = clrAccent,
                FontSize = 11,
                FontFamily = new FontFamily("Inter,Segoe UI"),
            };
            DockPanel.SetDock(this.headerTitle, Dock.Left);
            hdrPanel.Children.Add(this.headerTitle);

            var btnp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(btnp, Dock.Right);
            // The right margins of 6, 8 and 0 space the three buttons. Each click calls the stored
            // field, not the raw constructor argument.
            btnp.Children.Add(MkBtn("C", () => this.requestCompact(), 6));
            btnp.Children.Add(MkBtn("F", () => this.requestFull(), 8));
            // The close button uses a red glyph at a larger font size to set it apart.
            btnp.Children.Add(MkBtn("\u00D7", () => this.requestOffAndClose(), 0, clrRed, 12));
            hdrPanel.Children.Add(btnp);

            header.Child = hdrPanel;
            Grid.SetRow(header, 0);
            root.Children.Add(header);

            this.rowsPanel = new StackPanel { Margin = new Thickness(10, 8, 10, 8) };
            // Disabling horizontal scrolling gives the panel the viewport width, so the two star
            // columns in each row split the visible width.
            var scroller = new ScrollViewer
            {
                Background = clrBg,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = this.rowsPanel,
            };
            Grid.SetRow(scroller, 1);
            root.Children.Add(scroller);

            var sep = new Border { Background = clrBorder, Height = 1 };
            Grid.SetRow(sep, 2);
            root.Children.Add(sep);

            // The chart block has an 18px legend row, a star row for the canvas and an 18px footer
            // row.
            var grid = new Grid { Background = clrBg, Margin = new Thickness(10, 8, 10, 8) };
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) });

            var eqHdr = new DockPanel { LastChildFill = false };
            var eqLabel = new TextBlock { Text = "Equity", Foreground = clrMuted, FontSize = 10, FontFamily = new FontFamily("Inter,Segoe UI"), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(eqLabel, Dock.Left);
            eqHdr.Children.Add(eqLabel);
            this.eqPnL = new TextBlock { Text = "", Foreground = clrAccent, FontSize = 10, FontFamily = new FontFamily("Consolas"), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(this.eqPnL, Dock.Right);
            eqHdr.Children.Add(this.eqPnL);
            Grid.SetRow(eqHdr, 0);
            grid.Children.Add(eqHdr);

            // The canvas has a fixed size of 316×140. DrawEquityCurve derives all its geometry
            // from these sizes, so the chart does not scale when the window is resized.
            this.chartCanvas = new Canvas { Background = clrBg, Width = 316, Height = 140, ClipToBounds = true };
            Grid.SetRow(this.chartCanvas, 1);
            grid.Children.Add(this.chartCanvas);

            var footer = new DockPanel { LastChildFill = false };
            this.eqStart = new TextBlock { Foreground = clrMuted, FontSize = 9, FontFamily = new FontFamily("Consolas"), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(this.eqStart, Dock.Left);
            footer.Children.Add(this.eqStart);
            this.eqEnd = new TextBlock { Foreground = clrMuted, FontSize = 9, FontFamily = new FontFamily("Consolas"), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(this.eqEnd, Dock.Right);
            footer.Children.Add(this.eqEnd);
            Grid.SetRow(footer, 2);
            grid.Children.Add(footer);

            Grid.SetRow(grid, 3);
            root.Children.Add(grid);

            this.Content = root;
        }

        /// <summary>
        /// This must run on the window's dispatcher thread because it modifies WPF elements. Null
        /// arguments are replaced with empty lists or strings, then rows and curve are redrawn in
        /// that order.
        /// </summary>
        public void UpdateStats(List<(string, string)> rows, List<double> equityPoints,
                                int totalTrades, string timeSpan, double currentPnL, double initialCapital)
        {
            this.equityData = equityPoints ?? new List<double>();
            this.totalTrades = totalTrades;
            this.timeSpan = timeSpan ?? "";
            this.currentPnL = currentPnL;
            this.initialCapital = initialCapital;
            // If the caller passes an empty list, RefreshRows appends the placeholder row to that
            // same list.
            this.RefreshRows(rows ?? new List<(string, string)>());
            this.DrawEquityCurve(this.equityData, this.totalTrades, this.timeSpan, this.initialCapital);
        }

        /// <summary>
        /// The margin value is applied only on the right side. A null foreground falls back to the
        /// muted brush.
        /// </summary>
        private Button MkBtn(string l, Action a, double margin, Brush fore = null, double fontSize = 11)
        {
            var b = new Button
            {
                Width = 26, Height = 20,
                Content = l,
                Background = clrBg,
                Foreground = fore ?? clrMuted,
                BorderBrush = clrBorder,
                FontFamily = new FontFamily("Consolas"),
                FontSize = fontSize,
                Margin = new Thickness(0, 0, margin, 0),
            };
            b.Click += (_, __) => a();
            return b;
        }

        // ======================================================================
        //  Rows
        // ======================================================================

        private void RefreshRows(List<(string Item1, string Item2)> rows)
        {
            // All rows are rebuilt on every call. An empty input yields one "Loading..." row,
            // which has an empty value and so renders as a section header.
            this.rowsPanel.Children.Clear();
            if (rows.Count == 0)
                rows.Add(("Loading...", ""));

            foreach (var (label, value) in rows)
            {
                // A row becomes a section header when its value is blank, its value starts with
                // "---", or its label starts with the "──" prefix. For example, ("Performance",
                // "") is a header and ("Net", "$120") is a normal row. A header shows its label,
                // or its value if the label is blank.
                bool section = string.IsNullOrWhiteSpace(value) || value.StartsWith("---", StringComparison.OrdinalIgnoreCase) ||
                               (label?.StartsWith("──", StringComparison.OrdinalIgnoreCase) ?? false);

                if (section)
                {
                    var secBorder = new Border
                    {
                        Background = clrHdr,
                        Padding = new Thickness(6, 3, 6, 3),
                        Margin = new Thickness(0, 8, 0, 4),
                        CornerRadius = new CornerRadius(3),
                        Child = new TextBlock
                        {
                            Text = string.IsNullOrWhiteSpace(label) ? (value ?? "") : label,
                            Foreground = clrAccent,
                            FontWeight = FontWeights.Bold,
                            FontFamily = new FontFamily("Consolas"),
                            FontSize = 11,
                        },
                    };
                    this.rowsPanel.Children.Add(secBorder);
                    // A 1px divider is drawn under each section header, with a 6px gap before the
                    // next row.
                    this.rowsPanel.Children.Add(new Border { Height = 1, Background = clrBorder, Margin = new Thickness(0, 0, 0, 6) });
                    continue;
                }

                // A normal row is a fixed 18px, two equal-column grid: the muted label on the left
                // and the right-aligned value on the right.
                var g = new Grid { Height = 18 };
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var l = new TextBlock
                {
                    Text = label ?? "",
                    Foreground = clrMuted,
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(l, 0);

                var v = new TextBlock
                {
                    Text = value ?? "",
                    Foreground = clrFg,
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Right,
                };
                Grid.SetColumn(v, 1);

                g.Children.Add(l);
                g.Children.Add(v);
                this.rowsPanel.Children.Add(g);
            }
        }

        // ======================================================================
        //  Equity Curve
        // ======================================================================

        private void DrawEquityCurve(List<double> eq, int total, string span, double cap)
        {
            // The plot area is inset by 44px on the left for the Y labels, 8px on the right, 14px
            // at the top and 18px at the bottom. At 316×140 this gives cw = 264 and ch = 108.
            this.chartCanvas.Children.Clear();
            var w = this.chartCanvas.Width > 0 ? this.chartCanvas.Width : 316;
            var h = this.chartCanvas.Height > 0 ? this.chartCanvas.Height : 140;
            var cw = w - 44 - 8;
            var ch = h - 14 - 18;

            // With fewer than two points there is no line to draw. This branch also keeps CX from
            // dividing by n − 1 = 0. The footer and legend texts are cleared and a message is
            // shown instead.
            if (eq == null || eq.Count < 2)
            {
                this.eqStart.Text = "";
                this.eqEnd.Text = "";
                this.eqPnL.Text = "";
                var msg = new TextBlock
                {
                    Text = "No trades yet",
                    Foreground = clrMuted,
                    FontSize = 10,
                    FontFamily = new FontFamily("Consolas"),
                };
                Canvas.SetLeft(msg, 44);
                Canvas.SetTop(msg, h / 2 - 8);
                this.chartCanvas.Children.Add(msg);
                return;
            }

            var min = eq.Min();
            var max = eq.Max();
            // A nearly flat series is widened by 1 on each side so the range is never zero. For
            // example, all values of 5000 give min = 4999 and max = 5001.
            if (Math.Abs(max - min) < 0.01) { min -= 1; max += 1; }

            // The padding is 8% of the range on each side. For example, min 9000 and max 11000
            // give padding 160, chartMin 8840, chartMax 11160 and a range of 2320.
            var padding = (max - min) * 0.08;
            var chartMin = min - padding;
            var chartMax = max + padding;
            var chartRange = (chartMax - chartMin);

            // Start capital reference line
            if (cap >= chartMin && cap <= chartMax)
            {
                this.chartCanvas.Children.Add(new Line
                {
                    X1 = 44, X2 = 44 + cw,
                    Y1 = CY(cap, chartMin, chartRange, ch), Y2 = CY(cap, chartMin, chartRange, ch),
                    Stroke = clrLine, StrokeThickness = 1,
                    StrokeDashArray = new DoubleCollection { 4, 3 },
                });
            }

            var line = new Polyline
            {
                Stroke = clrAccent, StrokeThickness = 1.5,
                Fill = Brushes.Transparent,
                StrokeLineJoin = PenLineJoin.Round,
            };
            // The points are spaced evenly across the width by index, not by time, so gaps between
            // trades are not shown.
            for (int i = 0; i < eq.Count; i++)
                line.Points.Add(new Point(CX(i, eq.Count, cw), CY(eq[i], chartMin, chartRange, ch)));
            
            this.chartCanvas.Children.Add(line);

            // Y-axis labels
            var topLbl = new TextBlock
            {
                Text = max >= 1000 ? $"${max:N0}" : $"${max:F0}",
                Foreground = clrMuted, FontSize = 9, FontFamily = new FontFamily("Consolas"),
            };
            Canvas.SetLeft(topLbl, 2);
            Canvas.SetTop(topLbl, 14);
            this.chartCanvas.Children.Add(topLbl);

            var botLbl = new TextBlock
            {
                Text = min >= 1000 ? $"${min:N0}" : $"${min:F0}",
                Foreground = clrMuted, FontSize = 9, FontFamily = new FontFamily("Consolas"),
            };
            Canvas.SetLeft(botLbl, 2);
            // The bottom label sits 12px above the plot's bottom edge so it stays inside the plot.
            Canvas.SetTop(botLbl, 14 + ch - 12);
            this.chartCanvas.Children.Add(botLbl);

            // X-axis labels
            var firstLbl = new TextBlock { Text = "trade #1", Foreground = clrMuted, FontSize = 9, FontFamily = new FontFamily("Consolas") };
            Canvas.SetLeft(firstLbl, 44);
            Canvas.SetTop(firstLbl, h - 18 + 2);
            this.chartCanvas.Children.Add(firstLbl);

            var lastText = $"#{total}";
            var lastLbl = new TextBlock { Text = lastText, Foreground = clrMuted, FontSize = 9, FontFamily = new FontFamily("Consolas") };
            // Right alignment assumes about 6px per character. For example, "#42" gives 18px, so
            // its left edge is 44 + 264 − 18 = 290.
            Canvas.SetLeft(lastLbl, 44 + cw - lastText.Length * 6);
            Canvas.SetTop(lastLbl, h - 18 + 2);
            this.chartCanvas.Children.Add(lastLbl);

            var spanLbl = new TextBlock { Text = span, Foreground = B("#586E8A"), FontSize = 9, FontFamily = new FontFamily("Consolas") };
            // The label is centred by subtracting roughly half its width, at about 3px per
            // character, from the plot's midpoint.
            Canvas.SetLeft(spanLbl, 44 + cw / 2 - span.Length * 3);
            Canvas.SetTop(spanLbl, h - 18 + 2);
            this.chartCanvas.Children.Add(spanLbl);

            // Current equity label
            var endPnL = eq.Last();
            // The colour compares the final equity with the starting capital, not with zero: at or
            // above capital uses the accent colour, below uses red.
            var pnlPositive = endPnL >= cap;
            var pnlText = endPnL >= 1000 ? $"${endPnL:N0}" : $"${endPnL:F0}";
            var pnlLbl = new TextBlock
            {
                Text = pnlText,
                Foreground = pnlPositive ? clrAccent : clrRed,
                FontSize = 9, FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily("Consolas"),
            };
            Canvas.SetLeft(pnlLbl, 44 + cw - pnlText.Length * 6);
            Canvas.SetTop(pnlLbl, 14);
            this.chartCanvas.Children.Add(pnlLbl);

            // The footer's right text repeats the span, and the legend text mirrors the in-chart
            // equity label and its colour.
            this.eqStart.Text = "";
            this.eqEnd.Text = span;
            this.eqPnL.Text = pnlText;
            this.eqPnL.Foreground = pnlPositive ? clrAccent : clrRed;
        }

        /// <summary>
        /// Maps a value to Y with the axis inverted, because WPF's Y grows downward: min maps to 14
        /// + ch and min + range maps to 14. For example, with v = 10000, min = 8840, range = 2320
        /// and ch = 108, the result is 14 + 108 − 54 = 68.
        /// </summary>
        private static double CY(double v, double min, double range, double ch)
        {
            return 14 + ch - (v - min) / range * ch;
        }
        /// <summary>
        /// Maps index 0 to x = 44 and index n − 1 to x = 44 + cw. It needs n ≥ 2, which
        /// DrawEquityCurve guarantees.
        /// </summary>
        private static double CX(int i, int n, double cw)
        {
            return 44 + (double)i / (n - 1) * cw;
        }

        /// <summary>
        /// Parses a hex colour string through ColorConverter and freezes the brush, which makes it
        /// immutable and shareable across threads.
        /// </summary>
        private static Brush B(string c)
        {
            var b = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(c));
            b.Freeze();
            return b;
        }
    }
}
