/*
 * A WPF control with begin and end boxes, preset to the last hour, and a query button. A click
 * parses both texts, stores the range in DataRange and awaits the loader's LoadRawDataAsync, with
 * a message box when parsing or loading fails. Each profile the loader raises is re-raised through
 * RawDataLoaded with this control as sender.
 */
using System.Windows;
using System.Windows.Controls;
using PMTracerRemoter;

namespace DataLoading
{
    // The entry of a time range and the query that loads it through the DataLoader.
    public class LoadDataControl : UserControl
    {
        private readonly TextBox _begin = new TextBox { Width = 120, Margin = new Thickness(4, 0, 4, 0) };
        private readonly TextBox _end = new TextBox { Width = 120, Margin = new Thickness(4, 0, 4, 0) };
        private DataLoader _dataLoader;

        public LoadDataControl()
        {
            _begin.Text = DateTime.Now.AddHours(-1).ToString("yyyy-MM-dd HH:mm");
            _end.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            var query = new Button { Content = "查询" };
            query.Click += Query_Click;
            var panel = new WrapPanel { Margin = new Thickness(4) };
            panel.Children.Add(new TextBlock { Text = "开始", VerticalAlignment = VerticalAlignment.Center });
            panel.Children.Add(_begin);
            panel.Children.Add(new TextBlock { Text = "结束", VerticalAlignment = VerticalAlignment.Center });
            panel.Children.Add(_end);
            panel.Children.Add(query);
            Content = panel;
        }

        public DataRange DataRange { get; private set; }

        /// <summary>
        /// Parameters from the proxy's last successful poll; null until a poll has succeeded.
        /// </summary>
        public AlgrithmParams DefaultAlgrithmParams => DataLoader.Proxy.AlgrithmParams;

        public event EventHandler<DataQueryRespondEventArgs> RawDataLoaded;

        public DataLoader DataLoader
        {
            get { return _dataLoader; }
            set
            {
                // The old loader is unhooked first so a replaced loader stops forwarding profiles
                // here.
                if (_dataLoader != null)
                {
                    _dataLoader.RawDataLoaded -= DataLoader_RawDataLoaded;
                }
                _dataLoader = value;
                _dataLoader.RawDataLoaded += DataLoader_RawDataLoaded;
            }
        }

        public void UploadAlgrithmParams(AlgrithmParams @params)
        {
            // Blocks until the post finishes and throws when the terminal answers with a failure
            // status.
            DataLoader.Proxy.UploadAlgrithmParams(@params);
        }

        private void DataLoader_RawDataLoaded(object sender, DataQueryRespondEventArgs e)
        {
            RawDataLoaded?.Invoke(this, e);
        }

        private async void Query_Click(object sender, RoutedEventArgs e)
        {
            var range = DataRange.Parse(_begin.Text, _end.Text);
            if (range == null)
            {
                MessageBox.Show("请输入有效的时间范围，结束时间不能早于开始时间");
                return;
            }
            // Set only for a valid range and before loading, so it keeps the range even when the
            // load fails.
            DataRange = range;
            try
            {
                // The handler is async void, so load errors have to be caught here.
                await DataLoader.LoadRawDataAsync(range);
            }
            catch (Exception ex)
            {
                MessageBox.Show("数据加载失败\n" + ex.Message);
            }
        }
    }
}
