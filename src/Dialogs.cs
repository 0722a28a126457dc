/*
 * Dialog windows that collect inversion settings, export results as CSV, and show the overlap
 * factor and multi-wavelength results. Each window builds its content in its Loaded handler, so
 * the properties a caller sets between construction and showing decide what is built. Settings
 * reach the window's own properties through two-way bindings. Long calculations run on the thread
 * pool, and their failures appear as a message box or as text in the window.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using LidarWare.Tools;
using Microsoft.Win32;
using MultiWaveLengthExtDataLoader;
using PMTracer.TemporalAnalyst;
using PMTracerRemoter;

namespace PMTracer.TemporalAnalyst
{
    // The inversion parameters: the device's or a custom file, the methods and the transmittance
    // range. In diagnostic mode the device parameters can be edited and saved as a file.
    public class SetComputeParamDlg : Window
    {
        public SetComputeParamDlg()
        {
            Title = "反演参数";
            SizeToContent = SizeToContent.WidthAndHeight;
            // The content is built on Loaded, not here, so Dignostic, DefaultParams and the other
            // properties the caller sets after construction are read when the controls are made.
            Loaded += (s, e) => Build();
        }

        public bool Dignostic { get; set; }
        public bool UseDefaultParam { get; set; }
        public AlgrithmParams DefaultParams { get; set; }
        public string CPFFileName { get; set; }
        public ParticulateMatterMethod ParticulateMatterMethod { get; set; }
        public ExtinctionCoefficientMethod ExtinctionCoefficientMethod { get; set; }
        public AtmoTransmittanceMode AtmoTransmittanceMode { get; set; }
        public double AtmoTransmittanceRange { get; set; }
        public bool SetDefaultExtMethod { get; set; }
        public bool SyncParams { get; set; }

        private void Build()
        {
            var panel = new StackPanel { Margin = new Thickness(8), MinWidth = 360 };
            // Both radio buttons share a parent panel and so form one group. Ticking the second
            // unticks this one, whose binding then writes false to UseDefaultParam.
            panel.Children.Add(Bind(new RadioButton { Content = "使用设备默认参数" }, ToggleButton.IsCheckedProperty, this, "UseDefaultParam"));
            // This button is only initialised from UseDefaultParam and has no binding of its own.
            panel.Children.Add(new RadioButton { Content = "使用自定义参数文件", IsChecked = !UseDefaultParam });
            var file = Bind(new TextBox(), TextBox.TextProperty, this, "CPFFileName");
            var browse = new Button { Content = "浏览", Margin = new Thickness(4, 0, 0, 0) };
            browse.Click += (s, e) =>
                {
                    var dlg = new OpenFileDialog { Filter = "反演参数文件|*.xml|所有文件|*.*" };
                    if (dlg.ShowDialog(this) == true)
                    {
                        // Setting Text updates CPFFileName through the binding at once.
                        file.Text = dlg.FileName;
                    }
                };
            DockPanel.SetDock(browse, Dock.Right);
            Row(panel, "参数文件", new DockPanel { Children = { browse, file } });
            Row(panel, "消光系数算法", Choice<ExtinctionCoefficientMethod>("ExtinctionCoefficientMethod"));
            Row(panel, "颗粒物算法", Choice<ParticulateMatterMethod>("ParticulateMatterMethod"));
            Row(panel, "透过率模式", Choice<AtmoTransmittanceMode>("AtmoTransmittanceMode"));
            // The binding converts the text to double; text that does not parse leaves
            // AtmoTransmittanceRange unchanged.
            Row(panel, "透过率距离(m)", Bind(new TextBox(), TextBox.TextProperty, this, "AtmoTransmittanceRange"));
            panel.Children.Add(Bind(new CheckBox { Content = "将消光系数算法设为默认" }, ToggleButton.IsCheckedProperty, this, "SetDefaultExtMethod"));
            panel.Children.Add(Bind(new CheckBox { Content = "同步参数到设备" }, ToggleButton.IsCheckedProperty, this, "SyncParams"));
            // These boxes appear only in diagnostic mode with device parameters present, and they
            // bind to properties of DefaultParams, not of the dialog.
            if (Dignostic && DefaultParams != null)
            {
                foreach (var (label, path) in new[] { ("激光雷达比(sr)", "LidarRatio"), ("参考距离(m)", "ReferenceRange"), ("盲区(m)", "BlindRange"), ("PM2.5系数", "PM25Factor"), ("PM10系数", "PM10Factor") })
                {
                    Row(panel, label, Bind(new TextBox(), TextBox.TextProperty, DefaultParams, path));
                }
                var save = new Button { Content = "保存为参数文件", Margin = new Thickness(4) };
                save.Click += (s, e) =>
                    {
                        var dlg = new SaveFileDialog { Filter = "反演参数文件|*.xml" };
                        if (dlg.ShowDialog(this) == true)
                        {
                            Serializer.ToXMLFile(DefaultParams, dlg.FileName);
                        }
                    };
                panel.Children.Add(save);
            }
            var ok = new Button { Content = "确定", IsDefault = true, Width = 70, Margin = new Thickness(4) };
            // Setting DialogResult closes the window and makes ShowDialog return true; the cancel
            // button's IsCancel closes it with false. Bound values reach the properties as they
            // are typed, even when the dialog is then cancelled.
            ok.Click += (s, e) => DialogResult = true;
            panel.Children.Add(new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { ok, new Button { Content = "取消", IsCancel = true, Width = 70, Margin = new Thickness(4) } }
                });
            Content = panel;
        }

        private ComboBox Choice<T>(string path) where T : struct, Enum
        {
            // Offers every value of the enum and binds the chosen one two-way.
            return Bind(new ComboBox { ItemsSource = Enum.GetValues<T>() }, Selector.SelectedItemProperty, this, path);
        }

        private static T Bind<T>(T element, DependencyProperty property, object source, string path) where T : FrameworkElement
        {
            // PropertyChanged pushes each edit to the source immediately rather than when focus
            // leaves the control.
            element.SetBinding(property, new Binding(path) { Source = source, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            element.Margin = new Thickness(2);
            return element;
        }

        private static void Row(Panel panel, string label, UIElement element)
        {
            // A fixed 110 px label keeps the fields of all rows aligned.
            var text = new TextBlock { Text = label, Width = 110, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(text, Dock.Left);
            panel.Children.Add(new DockPanel { Children = { text, element } });
        }
    }

    // Saves the profiles with the results of the selected algorithms as CSV.
    public class ExportDialog : Window
    {
        public ExportDialog()
        {
            Title = "导出";
            SizeToContent = SizeToContent.WidthAndHeight;
            // The content is built on Loaded so that Datas and SelectedAlgorithms, set after
            // construction, appear in the summary. Datas must be set by then.
            Loaded += (s, e) =>
                {
                    var button = new Button { Content = "选择文件并导出", Margin = new Thickness(8) };
                    button.Click += Export_Click;
                    Content = new StackPanel
                        {
                            Margin = new Thickness(8),
                            Children = { new TextBlock { Text = $"{Datas.Count()} 条数据，算法：{SelectedAlgorithms}" }, button }
                        };
                };
        }

        public Algrithm SelectedAlgorithms { get; set; }
        public IEnumerable<LidarRawData> Datas { get; set; }
        public DataLoader DataLoader { get; set; }

        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog { Filter = "CSV文件|*.csv", FileName = "export.csv" };
            if (dlg.ShowDialog(this) != true)
            {
                return;
            }
            // The list is taken on the UI thread before the calculation, so the calculation works
            // on a fixed snapshot of Datas.
            var datas = Datas.ToList();
            try
            {
                // Caculate runs on the thread pool, keeping the window responsive. After the
                // await, execution resumes on the UI thread for writing and the message boxes.
                var results = await Task.Run(() => DataLoader.Caculate(datas, SelectedAlgorithms));
                // false overwrites an existing file, and the file is closed before the completion
                // message.
                using (var writer = new StreamWriter(dlg.FileName, false, Encoding.UTF8))
                {
                    DataLoader.WriteCsv(writer, results);
                }
                MessageBox.Show("导出完成");
                Close();
            }
            catch (Exception ex)
            {
                // A failed calculation or write leaves the dialog open, so the export can be
                // retried.
                MessageBox.Show("导出失败\n" + ex.Message);
            }
        }
    }
}

namespace LidarOverlapTools.UIElement
{
    public class OverlapControl : Window
    {
        public OverlapControl()
        {
            Title = "重叠因子";
            Width = 640;
            Height = 420;
            Loaded += (s, e) =>
                {
                    // SelectedData and DataLoader must be set before the window loads; without
                    // SelectedData only a hint is shown.
                    if (SelectedData == null)
                    {
                        Content = new TextBlock { Text = "请先选择一条数据", Margin = new Thickness(8) };
                        return;
                    }
                    var series = new PlotSeries { Name = "重叠因子" };
                    // Overlap value i is placed at range (i + 1) × BinSize, the same bin ranges
                    // Draw uses. The calculation runs on the UI thread.
                    series.Points.AddRange(DataLoader.CaculateOverlap(SelectedData).Select((o, i) => new Point((i + 1) * SelectedData.BinSize, o)));
                    // A new Plot without a time axis, scaled on the overlap values alone.
                    Content = new Plot { Series = { series } };
                };
        }

        public LidarRawData SelectedData { get; set; }
        public DataLoader DataLoader { get; set; }
    }
}

namespace MultiWaveLengthExtUIElement
{
    public class MultiExtWindow : Window
    {
        public MultiExtWindow()
        {
            Title = "多波长计算";
            Width = 640;
            Height = 420;
            // In this async handler the empty grid shows while the calculation runs on the thread
            // pool, and then it receives its rows.
            Loaded += async (s, e) =>
                {
                    var grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false };
                    foreach (var (header, path) in new[] { ("时间", "Time"), ("355nm消光(m⁻¹)", "Alpha355"), ("532nm消光(m⁻¹)", "Alpha532"), ("Ångström指数", "AngstromExponent") })
                    {
                        grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path) });
                    }
                    Content = grid;
                    try
                    {
                        grid.ItemsSource = await Task.Run(() => MultiExtDataLoader.Caculate());
                    }
                    catch (Exception ex)
                    {
                        // On failure the error text replaces the grid.
                        Content = new TextBlock { Text = "多波长计算失败\n" + ex.Message, Margin = new Thickness(8) };
                    }
                };
        }

        /// <summary>
        /// Must be set before the window loads.
        /// </summary>
        public MultiExtDataLoader MultiExtDataLoader { get; set; }
    }
}
