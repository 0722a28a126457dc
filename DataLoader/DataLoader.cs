using System.Globalization;
using PMTracerRemoter;

public class DataRange
{
    public DateTime Begin { get; set; }
    public DateTime End { get; set; }

    // Null when either text is no time or the end lies before the begin.
    public static DataRange Parse(string begin, string end)
    {
        if (DateTime.TryParse(begin, CultureInfo.CurrentCulture, DateTimeStyles.None, out var b)
            && DateTime.TryParse(end, CultureInfo.CurrentCulture, DateTimeStyles.None, out var e) && e >= b)
        {
            return new DataRange { Begin = b, End = e };
        }
        return null;
    }
}

public class DataCompressionConfiguration
{
    public int TimeResolution { get; set; }
    public int RangeResolution { get; set; }
}

public class DataQueryRespondEventArgs : EventArgs
{
    public LidarRawData Data { get; set; }
}

public class CaculatedData
{
    public LidarRawData Data { get; set; }
    public Dictionary<Algrithm, double[]> Values { get; } = new Dictionary<Algrithm, double[]>();
}

public class CaculatedDataEventArgs : EventArgs
{
    public List<CaculatedData> Results { get; set; }
}

public static class DataLoaderBuilder
{
    public static DataLoader Build()
    {
        return new DataLoader { Proxy = Proxy.Instance };
    }
}

// Loads a range of profiles through the proxy and calculates the optical products of them.
public partial class DataLoader
{
    private List<LidarRawData> _rawDatas = new List<LidarRawData>();

    public Proxy Proxy { get; set; }
    public string UnitID { get; set; }
    public AlgrithmParams AlgrithmParams { get; set; }
    public bool Dignostic { get; set; }
    public ExtinctionCoefficientMethod ExtinctionCoefficientMethod { get; set; }
    public ParticulateMatterMethod ParticulateMatterMethod { get; set; }
    public AtmoTransmittanceMode AtmoTransmittanceMode { get; set; }
    public double AtmoTransmittanceRange { get; set; } = 1000;
    public DataCompressionConfiguration DataCompressionConfiguration { get; set; }

    public event EventHandler DownloadingDataBegin;
    public event EventHandler DownloadingDataEnd;
    public event EventHandler<DataQueryRespondEventArgs> RawDataLoaded;
    public event EventHandler<CaculatedDataEventArgs> CaculatedDataLoaded;

    // Raises DownloadingDataBegin, each profile of the range, then DownloadingDataEnd, also when
    // the terminal fails, whose error is thrown after the end.
    public async Task LoadRawDataAsync(DataRange range)
    {
        _rawDatas = new List<LidarRawData>();
        DownloadingDataBegin?.Invoke(this, EventArgs.Empty);
        try
        {
            var datas = await Task.Run(() => Proxy.QueryData(range.Begin, range.End));
            _rawDatas = datas.OrderBy(d => d.Time).ToList();
            foreach (var data in _rawDatas)
            {
                RawDataLoaded?.Invoke(this, new DataQueryRespondEventArgs { Data = data });
            }
        }
        finally
        {
            DownloadingDataEnd?.Invoke(this, EventArgs.Empty);
        }
    }

    // Nothing happens while there is no range, nothing loaded or no parameters; else the results
    // are calculated on a worker and raised in one CaculatedDataLoaded.
    public void LoadCaculatedDataAsync(Algrithm algrithms, DataRange range)
    {
        var datas = _rawDatas;
        if (range == null || datas.Count == 0 || AlgrithmParams == null)
        {
            return;
        }
        Task.Run(() =>
            {
                var results = Caculate(datas.Where(d => d.Time >= range.Begin && d.Time <= range.End), algrithms);
                CaculatedDataLoaded?.Invoke(this, new CaculatedDataEventArgs { Results = results });
            });
    }
}
