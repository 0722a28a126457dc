/*
 * Holds the profile and parameter types read as XML from the lidar's terminal, and the single
 * Proxy that reaches it over HTTP. Polling, data queries and uploads all build their addresses
 * from the URLString set last, and each call blocks until the terminal answers.
 */
using System.Net.Http;
using LidarWare.Tools;

namespace PMTracerRemoter
{
    public enum RemoterState { Idle, Located }

    public class ActiveStateChangedEventArgs : EventArgs
    {
        public RemoterState State { get; set; }
    }

    public class LidarRawData
    {
        public DateTime Time { get; set; }
        public GeoLocation Location { get; set; }
        public double Heading { get; set; }
        public double BinSize { get; set; }
        public double[] Signal532 { get; set; }
        public double[] Signal355 { get; set; }
        public double Temperature { get; set; }
        public double Pressure { get; set; }
        public double Humidity { get; set; }
        public double LaserEnergy { get; set; }
    }

    public class AlgrithmParams
    {
        public double LidarRatio { get; set; }
        public double ReferenceRange { get; set; }
        public double BlindRange { get; set; }
        public double PM25Factor { get; set; }
        public double PM10Factor { get; set; }

        /// <summary>
        /// MemberwiseClone gives a full copy here because every member is a double.
        /// </summary>
        public AlgrithmParams DeepClone()
        {
            return (AlgrithmParams)MemberwiseClone();
        }
    }

    // The link to the lidar's terminal. Setting URLString starts polling it; each poll raises
    // ActiveStatuChanged, Located with the unit's ID and parameters, or Idle when it does not answer.
    public class Proxy
    {
        public static readonly Proxy Instance = new Proxy();
        /// <summary>
        /// One client shared by polls, queries and uploads; any request is abandoned after five
        /// minutes.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        private string _url;
        private int _polling;

        private Proxy()
        {
        }

        public string ID { get; private set; }
        public AlgrithmParams AlgrithmParams { get; private set; }
        public event EventHandler<ActiveStateChangedEventArgs> ActiveStatuChanged;

        public string URLString
        {
            get { return _url; }
            set
            {
                _url = value;
                // Each setter call takes a new number; an older loop sees the counter move on and
                // ends after its current poll and delay, so only the latest address keeps being
                // polled.
                int polling = Interlocked.Increment(ref _polling);
                Task.Run(async () =>
                    {
                        while (polling == _polling)
                        {
                            Poll();
                            await Task.Delay(3000);
                        }
                    });
            }
        }

        private void Poll()
        {
            // Any failure, including an unreadable parameter text, leaves the state Idle; ID may
            // already be updated when only the parameter request fails.
            var state = RemoterState.Idle;
            try
            {
                ID = Get("id");
                AlgrithmParams = Serializer.FromXML<AlgrithmParams>(Get("params"));
                state = RemoterState.Located;
            }
            catch (Exception)
            {
            }
            // Raised on the polling worker thread, not the UI thread.
            ActiveStatuChanged?.Invoke(this, new ActiveStateChangedEventArgs { State = state });
        }

        private string Get(string path)
        {
            // The path is appended directly, so URLString must end with its separator; .Result
            // blocks the caller and wraps failures in AggregateException.
            return Http.GetStringAsync(_url + path).Result;
        }

        public LidarRawData[] QueryData(DateTime from, DateTime to)
        {
            // Times are sent as yyyyMMddHHmmss, dropping fractions of a second.
            return Serializer.FromXML<LidarRawData[]>(Get($"data?from={from:yyyyMMddHHmmss}&to={to:yyyyMMddHHmmss}"));
        }

        public void UploadAlgrithmParams(AlgrithmParams @params)
        {
            Http.PostAsync(_url + "params", new StringContent(Serializer.ToXML(@params))).Result.EnsureSuccessStatusCode();
        }
    }
}
