/*
 * Shows raw profiles and the results computed from them in WPF views. A DataView lists the
 * profiles of RawDatas, and picking one sets SelectedData. A DataLoader delivers CaculatedData
 * results from another thread; they are moved to the UI thread before they replace Results. Any
 * change of a dependency property, of the raw data, of the checked algorithms or of the results
 * leads to Redraw. In its base form Redraw rebuilds the series of one Plot through Draw and asks
 * WPF to render it again. Subclasses override Redraw to split the output over two plots, to plot
 * weather fields or to show a table instead.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using PMTracerRemoter;

namespace PMTracer.TemporalAnalyst
{
    public enum GraphProjection { XLine, XTime, XY }

    public class SelectedAlgrithmsChangedEventArgs : EventArgs
    {
        public Algrithm SelectedValue { get; set; }
    }

    public class PlotSeries
    {
        public string Name { get; set; }
        public List<Point> Points { get; } = new List<Point>();
        /// <summary>
        /// When set, Colors holds one value per entry of Points, matched by index. Plot then
        /// colours each dot by that value and draws the series on the axes shared by all series.
        /// </summary>
        public List<double> Colors { get; set; }
    }

    // Dots on a shared x axis, each series scaled to its own value range, which the legend names.
    // Series with Colors share both axes and are coloured by value from blue to red.
    public class Plot : FrameworkElement
    {
        /// <summary>
        /// Series k takes Palette[k % 6] for its dots and its legend line, so a seventh series
        /// repeats the first colour.
        /// </summary>
        private static readonly Brush[] Palette = { Brushes.Red, Brushes.Blue, Brushes.Green, Brushes.DarkOrange, Brushes.Purple, Brushes.Brown };

        public List<PlotSeries> Series { get; } = new List<PlotSeries>();
        public bool TimeAxis { get; set; }

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(Brushes.White, new Pen(Brushes.Gray, 1), new Rect(RenderSize));
            // DefaultIfEmpty adds a single (0,0) point when no finite point exists, so Min and Max
            // below do not throw on an empty plot.
            var all = Series.SelectMany(s => s.Points).Where(p => double.IsFinite(p.X + p.Y)).DefaultIfEmpty().ToList();
            // x1 is kept at least 1e-9 above x0, so a plot whose points all share one x still
            // divides by a non-zero span.
            double x0 = all.Min(p => p.X), x1 = Math.Max(all.Max(p => p.X), x0 + 1e-9);
            for (int k = 0; k < Series.Count; k++)
            {
                var series = Series[k];
                // A coloured series is scaled on the y range of all series together. Any other
                // series uses only its own finite y values, so series ranging 0~1 and 0~1000 both
                // fill the height.
                var scale = series.Colors != null ? all : series.Points.Where(p => double.IsFinite(p.Y)).DefaultIfEmpty().ToList();
                var colors = series.Colors?.Where(double.IsFinite).DefaultIfEmpty().ToList();
                // The 1e-12 floor keeps the y span non-zero. c0 and c1 span the finite colour
                // values and are both 0 for a series without colours.
                double y0 = scale.Min(p => p.Y), y1 = Math.Max(scale.Max(p => p.Y), y0 + 1e-12), c0 = colors?.Min() ?? 0, c1 = colors?.Max() ?? 0;
                for (int i = 0; i < series.Points.Count; i++)
                {
                    var p = series.Points[i];
                    // c runs from 0 at the smallest colour value to 1 at the largest. The 1e-30
                    // keeps an all-equal series from dividing by zero, giving c = 0 for every dot.
                    // A NaN colour gives a NaN c, and that dot is skipped below.
                    double c = colors == null ? 0 : (series.Colors[i] - c0) / (c1 - c0 + 1e-30);
                    // c = 0 gives pure blue (0,0,255) and c = 1 pure red (255,0,0). With colours
                    // spanning 10..30, a value of 20 gives c = 0.5 and RGB(127,0,127).
                    var brush = colors == null ? Palette[k % Palette.Length] : new SolidColorBrush(Color.FromRgb((byte)(255 * c), 0, (byte)(255 - 255 * c)));
                    // The plot area leaves 40 px on the left, 10 px on the right and 20 px at top
                    // and bottom for the legend and x labels. y is flipped so that larger values
                    // sit higher.
                    double x = 40 + (p.X - x0) / (x1 - x0) * (ActualWidth - 50), y = ActualHeight - 20 - (p.Y - y0) / (y1 - y0) * (ActualHeight - 40);
                    // A NaN or infinite coordinate or colour makes this sum non-finite, so such a
                    // dot is not drawn.
                    if (double.IsFinite(x + y + c))
                    {
                        dc.DrawRectangle(brush, null, new Rect(x - 1.5, y - 1.5, 3, 3));
                    }
                }
                // One legend line per series, 15 px below the previous one, names the y range the
                // series is scaled to. For a coloured series this is the shared range, not the
                // colour range.
                dc.DrawText(Text($"{series.Name}: {y0:G4} ~ {y1:G4}", Palette[k % Palette.Length]), new Point(45, 4 + 15 * k));
            }
            // Only the two ends of the x axis get a label.
            dc.DrawText(Text(Label(x0), Brushes.Black), new Point(40, ActualHeight - 18));
            var right = Text(Label(x1), Brushes.Black);
            dc.DrawText(right, new Point(ActualWidth - 10 - right.Width, ActualHeight - 18));
        }

        private string Label(double x)
        {
            // On a time axis, x is an OLE Automation date, as Draw stores it with ToOADate.
            return TimeAxis ? DateTime.FromOADate(x).ToString("MM-dd HH:mm") : x.ToString("G5");
        }

        private static FormattedText Text(string text, Brush brush)
        {
            return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Microsoft YaHei"), 12, brush, 1.0);
        }
    }

    // The loaded profiles in a list, a check box per offered algorithm, and a plot of the loader's
    // results in the chosen projection.
    public class DataView : UserControl
    {
        /// <summary>
        /// AlgrithmName indexes this array by the bit position of an Algrithm flag, so entry n
        /// names the flag with value 1 &lt;&lt; n.
        /// </summary>
        private static readonly string[] Names =
            ("距离校正信号,消光系数,光学厚度廓线,透过率廓线,气溶胶后向散射,气溶胶光学厚度,水平消光系数,355nm气溶胶消光,532nm气溶胶消光,能见度," +
             "单程透过率,双程透过率,光学厚度(平滑),光学厚度,能见度(平滑),单程透过率(平滑),双程透过率(平滑),532nm单程透过率,355nm单程透过率," +
             "温度,气压,湿度,PM2.5,PM10,散射能见度").Split(',');

        /// <summary>
        /// Every property registers OnPropertyChanged, so setting any of them redraws the view.
        /// </summary>
        public static readonly DependencyProperty EnableRangeLimitProperty = Register("EnableRangeLimit", typeof(bool), false);
        public static readonly DependencyProperty RangeLimitationProperty = Register("RangeLimitation", typeof(double), 3000.0);
        public static readonly DependencyProperty GraphProjectionProperty = Register("GraphProjection", typeof(GraphProjection), GraphProjection.XLine);
        public static readonly DependencyProperty RawDatasProperty = Register("RawDatas", typeof(ObservableDataSource<LidarRawData>), null);
        public static readonly DependencyProperty SelectedDataProperty = Register("SelectedData", typeof(LidarRawData), null);

        protected readonly Grid Plots = new Grid();
        protected readonly Plot Plot = new Plot();
        /// <summary>
        /// Each CaculatedDataLoaded event replaces this list as a whole; nothing appends to it.
        /// Draw reads it in list order.
        /// </summary>
        protected List<CaculatedData> Results = new List<CaculatedData>();
        /// <summary>
        /// Its selection feeds SelectedData through the handler in the constructor.
        /// </summary>
        private readonly ListBox _list = new ListBox { DisplayMemberPath = "Time", Width = 150 };
        private readonly WrapPanel _algrithms = new WrapPanel();
        private Algrithm[] _avaliableAlgrithms;
        private DataLoader _dataLoader;

        public DataView()
        {
            DockPanel.SetDock(_algrithms, Dock.Top);
            DockPanel.SetDock(_list, Dock.Left);
            Plots.Children.Add(Plot);
            // A DockPanel docks its children in order: the algorithm bar takes the top, the list
            // the left, and Plots, added last, fills the rest.
            Content = new DockPanel { Children = { _algrithms, _list, Plots } };
            // A selection that is not a LidarRawData, or no selection, sets SelectedData to null,
            // which makes Draw fall back to the last result.
            _list.SelectionChanged += (s, e) => SelectedData = _list.SelectedItem as LidarRawData;
        }

        public event EventHandler<SelectedAlgrithmsChangedEventArgs> SelectedAlgrithmsChanged;

        public bool EnableRangeLimit
        {
            get { return (bool)GetValue(EnableRangeLimitProperty); }
            set { SetValue(EnableRangeLimitProperty, value); }
        }

        public double RangeLimitation
        {
            get { return (double)GetValue(RangeLimitationProperty); }
            set { SetValue(RangeLimitationProperty, value); }
        }

        public GraphProjection GraphProjection
        {
            get { return (GraphProjection)GetValue(GraphProjectionProperty); }
            set { SetValue(GraphProjectionProperty, value); }
        }

        public ObservableDataSource<LidarRawData> RawDatas
        {
            get { return (ObservableDataSource<LidarRawData>)GetValue(RawDatasProperty); }
            set { SetValue(RawDatasProperty, value); }
        }

        public LidarRawData SelectedData
        {
            get { return (LidarRawData)GetValue(SelectedDataProperty); }
            set { SetValue(SelectedDataProperty, value); }
        }

        /// <summary>
        /// This is a plain property, not a dependency property. Setting it directly neither redraws
        /// nor updates the check boxes, which read it only when AvaliableAlgrithms is assigned.
        /// </summary>
        public Algrithm SelectedAlgrithms { get; set; }

        public Algrithm[] AvaliableAlgrithms
        {
            get { return _avaliableAlgrithms; }
            set
            {
                _avaliableAlgrithms = value;
                // Builds one check box per offered algorithm, ticked if SelectedAlgrithms already
                // holds its flag. SelectedAlgrithms must therefore be set first for the boxes to
                // show it, and value must not be null.
                _algrithms.Children.Clear();
                foreach (var algrithm in value)
                {
                    var box = new CheckBox { Content = AlgrithmName(algrithm), IsChecked = SelectedAlgrithms.HasFlag(algrithm), Margin = new Thickness(4) };
                    box.Click += (s, e) =>
                        {
                            // Sets or clears only this box's bit; for example 0b0101 becomes
                            // 0b0111 when the box for 0b0010 is ticked. Listeners are then told
                            // and the view redraws.
                            SelectedAlgrithms = box.IsChecked == true ? SelectedAlgrithms | algrithm : SelectedAlgrithms & ~algrithm;
                            SelectedAlgrithmsChanged?.Invoke(this, new SelectedAlgrithmsChangedEventArgs { SelectedValue = SelectedAlgrithms });
                            Redraw();
                        };
                    _algrithms.Children.Add(box);
                }
            }
        }

        public DataLoader DataLoader
        {
            get { return _dataLoader; }
            set
            {
                // Unhooking the old loader first keeps the results of a replaced loader from
                // reaching this view.
                _dataLoader?.CaculatedDataLoaded -= DataLoader_CaculatedDataLoaded;
                _dataLoader = value;
                _dataLoader?.CaculatedDataLoaded += DataLoader_CaculatedDataLoaded;
            }
        }

        protected static string AlgrithmName(Algrithm algrithm)
        {
            // Log2 gives the index of the highest set bit, so flag 8 maps to Names[3]. A value
            // with several bits takes the name of its highest bit, and 0 maps to Names[0].
            return Names[System.Numerics.BitOperations.Log2((uint)algrithm)];
        }

        private static DependencyProperty Register(string name, Type type, object defaultValue)
        {
            return DependencyProperty.Register(name, type, typeof(DataView), new PropertyMetadata(defaultValue, OnPropertyChanged));
        }

        private static void OnPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var view = (DataView)sender;
            // Moving the DataChanged handler from the old source to the new one keeps redraws tied
            // to the collection now shown. The list is rebound to that same collection.
            if (e.Property == RawDatasProperty)
            {
                (e.OldValue as ObservableDataSource<LidarRawData>)?.DataChanged -= view.RawDatas_DataChanged;
                view.RawDatas?.DataChanged += view.RawDatas_DataChanged;
                view._list.ItemsSource = view.RawDatas?.Collection;
            }
            // Runs for every registered property, including SelectedData set by a click in the
            // list.
            view.Redraw();
        }

        private void RawDatas_DataChanged(object sender, EventArgs e)
        {
            Redraw();
        }

        // Results arrive off the UI thread.
        private void DataLoader_CaculatedDataLoaded(object sender, CaculatedDataEventArgs e)
        {
            // BeginInvoke queues the update without blocking the loader's thread. Results is
            // written only on the UI thread, so Draw never sees it change halfway.
            Dispatcher.BeginInvoke(new Action(() =>
                {
                    Results = e.Results;
                    Redraw();
                }));
        }

        protected virtual void Redraw()
        {
            Draw(Plot, SelectedAlgrithms);
        }

        // XLine: the profiles of the selected data (of the last while none is selected) against range;
        // XTime: the single values against time; XY: every profile along its heading.
        protected void Draw(Plot plot, Algrithm algrithms)
        {
            plot.Series.Clear();
            // The time axis is used only for XTime, and the length test on values below depends on
            // this flag.
            plot.TimeAxis = GraphProjection == GraphProjection.XTime;
            // Picks the last result, in Results order, at or before the selected time.
            // DateTime.MaxValue, used when nothing is selected, makes it the last result. It is
            // null when no result qualifies, and XLine then draws empty series.
            var selected = Results.LastOrDefault(r => r.Data.Time <= (SelectedData?.Time ?? DateTime.MaxValue));
            // Every enum value whose flags are all contained in algrithms gets its own series and
            // legend line, even when no result has values for it.
            foreach (var algrithm in Enum.GetValues<Algrithm>().Where(a => algrithms.HasFlag(a)))
            {
                // Only XY gives the series a colour list, which switches Plot to the shared axes
                // and to colouring by value.
                var series = new PlotSeries { Name = AlgrithmName(algrithm), Colors = GraphProjection == GraphProjection.XY ? new List<double>() : null };
                foreach (var result in GraphProjection == GraphProjection.XLine ? new List<CaculatedData> { selected } : Results)
                {
                    // Skips results without values for this algorithm. It also matches the kind of
                    // result to the axis: a single value goes only to XTime, and a longer array
                    // only to XLine or XY.
                    if (result == null || !result.Values.TryGetValue(algrithm, out var values) || (values.Length == 1) != plot.TimeAxis)
                    {
                        continue;
                    }
                    double bin = result.Data.BinSize, heading = result.Data.Heading * Math.PI / 180;
                    // With the range limit on, 3000 m over 30 m bins keeps 100 bins. A profile
                    // shorter than that keeps all of its bins.
                    int count = EnableRangeLimit ? Math.Min(values.Length, (int)(RangeLimitation / bin)) : values.Length;
                    // XY thins each profile to about 200 dots: 1000 bins step by 5, while fewer
                    // than 400 bins step by 1.
                    for (int i = 0; i < count; i += series.Colors != null ? Math.Max(1, count / 200) : 1)
                    {
                        // Bin i lies (i + 1) bins away, so with 30 m bins the first one is plotted
                        // at 30, not 0.
                        double r = (i + 1) * bin;
                        // XTime puts the single value at the result's time, and XLine plots value
                        // against range. XY places the bin at range r along the heading, with 0°
                        // along +y and 90° along +x, and keeps the value as the colour.
                        series.Points.Add(plot.TimeAxis ? new Point(result.Data.Time.ToOADate(), values[i])
                                          : series.Colors == null ? new Point(r, values[i])
                                          : new Point(r * Math.Sin(heading), r * Math.Cos(heading)));
                        // Keeps Colors aligned by index with Points, as Plot requires.
                        series.Colors?.Add(values[i]);
                    }
                }
                plot.Series.Add(series);
            }
            plot.InvalidateVisual();
        }
    }

    public class DoublePlotterDataView : DataView
    {
        protected readonly Plot Lower = new Plot();

        public DoublePlotterDataView()
        {
            // Two equal rows: the base Plot stays in row 0 and Lower goes below it.
            Plots.RowDefinitions.Add(new RowDefinition());
            Plots.RowDefinitions.Add(new RowDefinition());
            Grid.SetRow(Lower, 1);
            Plots.Children.Add(Lower);
        }

        protected override void Redraw()
        {
            // RawData goes to the upper plot alone and every other checked algorithm to the lower
            // one, so unchecking RawData leaves the upper plot empty.
            Draw(Plot, SelectedAlgrithms & Algrithm.RawData);
            Draw(Lower, SelectedAlgrithms & ~Algrithm.RawData);
        }
    }

    public class AODDataView : DoublePlotterDataView
    {
    }

    public class AtmoTransDataView : DoublePlotterDataView
    {
    }

    public class HorExtCoeffDataView : DataView
    {
    }

    public class SpaceLayersDataView : DoublePlotterDataView
    {
        protected override void Redraw()
        {
            // The upper plot is drawn as in the base view. The lower one shows one boundary-layer
            // height per result against time; without a DataLoader the value is NaN, and Plot
            // leaves such points out.
            Draw(Plot, SelectedAlgrithms);
            Lower.Series.Clear();
            Lower.TimeAxis = true;
            var series = new PlotSeries { Name = "边界层高度(m)" };
            series.Points.AddRange(Results.Select(r => new Point(r.Data.Time.ToOADate(), DataLoader?.BoundaryLayerHeight(r.Data) ?? double.NaN)));
            Lower.Series.Add(series);
            Lower.InvalidateVisual();
        }
    }

    public class WeatherView : DataView
    {
        protected override void Redraw()
        {
            // Ignores the algorithm selection and Results. It draws temperature, pressure and
            // humidity of every raw profile against time, each series on its own scale.
            Plot.Series.Clear();
            Plot.TimeAxis = true;
            foreach (var (name, value) in new (string, Func<LidarRawData, double>)[] { ("温度(℃)", d => d.Temperature), ("气压(hPa)", d => d.Pressure), ("湿度(%)", d => d.Humidity) })
            {
                var series = new PlotSeries { Name = name };
                series.Points.AddRange((RawDatas?.Collection ?? Enumerable.Empty<LidarRawData>()).Select(d => new Point(d.Time.ToOADate(), value(d))));
                Plot.Series.Add(series);
            }
            Plot.InvalidateVisual();
        }
    }

    public class RunningParamsDataView : DataView
    {
        private readonly DataGrid _grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false };

        public RunningParamsDataView()
        {
            _grid.Columns.Add(new DataGridTextColumn { Header = "时间", Binding = new Binding("Time") });
            _grid.Columns.Add(new DataGridTextColumn { Header = "激光能量(mJ)", Binding = new Binding("LaserEnergy") });
            // The base constructor has already put Plot into Plots, so clearing it leaves the
            // table alone in that area.
            Plots.Children.Clear();
            Plots.Children.Add(_grid);
        }

        protected override void Redraw()
        {
            // Redraw only rebinds the table to the current raw profiles.
            _grid.ItemsSource = RawDatas?.Collection;
        }
    }
}
