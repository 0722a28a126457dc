// Stand-in for the lidar's terminal, a device server: it answers the terminal protocol over HTTP
// and simulates each profile from a model atmosphere with the lidar equation.
using System.Net;
using System.Text;
using LidarWare.Tools;
using PMTracerRemoter;

namespace Terminal
{
    public class TerminalServer
    {
        private const int Bins = 1000;
        private const double BinSize = 30;
        private readonly HttpListener _listener = new HttpListener();
        private AlgrithmParams _params = new AlgrithmParams
            {
                LidarRatio = 50, ReferenceRange = 6000, BlindRange = 300, PM25Factor = 5e5, PM10Factor = 8e5
            };

        public TerminalServer(string prefix)
        {
            _listener.Prefixes.Add(prefix);
        }

        public static void Main(string[] args)
        {
            var server = new TerminalServer(args.Length > 0 ? args[0] : "http://127.0.0.1:8600/");
            server.Start();
            Console.WriteLine("Terminal stand-in listening; Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
                {
                    while (_listener.IsListening)
                    {
                        var context = await _listener.GetContextAsync();
                        _ = Task.Run(() => Answer(context));
                    }
                });
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            string body;
            switch (request.Url.AbsolutePath.TrimEnd('/').Split('/').Last())
            {
                case "id":
                    body = "PMT-" + request.Url.Port;
                    break;
                case "params" when request.HttpMethod == "POST":
                    _params = Serializer.FromXML<AlgrithmParams>(new StreamReader(request.InputStream).ReadToEnd());
                    body = "";
                    break;
                case "params":
                    body = Serializer.ToXML(_params);
                    break;
                case "data":
                    var from = DateTime.ParseExact(request.QueryString["from"], "yyyyMMddHHmmss", null);
                    var to = DateTime.ParseExact(request.QueryString["to"], "yyyyMMddHHmmss", null);
                    var first = new DateTime(from.Ticks - 1 - (from.Ticks - 1) % TimeSpan.TicksPerMinute).AddMinutes(1);
                    body = Serializer.ToXML(Enumerable.Range(0, Math.Max(0, (int)Math.Floor((to - first).TotalMinutes) + 1)).Select(m => Simulate(first.AddMinutes(m))).ToArray());
                    break;
                default:
                    context.Response.StatusCode = 404;
                    body = "";
                    break;
            }
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        // A boundary layer whose top and load follow the hour of day, an elevated layer that
        // drifts, molecules that thin with height, overlap, background and shot noise.
        public static LidarRawData Simulate(DateTime time)
        {
            double day = time.TimeOfDay.TotalHours / 24 * 2 * Math.PI;
            double top = 1500 - 400 * Math.Cos(day), load = 1.5e-4 * (1 + 0.5 * Math.Sin(day + time.DayOfYear));
            double layer = 3000 + 800 * Math.Sin(day * 3);
            double humidity = 60 + 25 * Math.Cos(day);
            var random = new Random((int)(time.Ticks / TimeSpan.TicksPerMinute));
            var data = new LidarRawData
                {
                    Time = time,
                    Location = new GeoLocation { Longitude = 116.39 + 0.01 * Math.Sin(day), Latitude = 39.91 },
                    Heading = time.TimeOfDay.TotalMinutes % 360,
                    BinSize = BinSize,
                    Temperature = 15 - 8 * Math.Cos(day),
                    Pressure = 1013 + 5 * Math.Sin(day / 2),
                    Humidity = humidity,
                    LaserEnergy = 20 + random.NextDouble()
                };
            double[] Channel(double waveLength, double constant)
            {
                var signal = new double[Bins];
                double tau = 0;
                for (int i = 0; i < Bins; i++)
                {
                    double r = (i + 1) * BinSize;
                    double aerosol = (load / (1 + Math.Exp((r - top) / 80)) + 2e-5 * Math.Exp(-Math.Pow((r - layer) / 200, 2)))
                                     * Math.Pow(532 / waveLength, 1.3) * (1 + humidity / 200);
                    double molecular = 1.16e-5 * Math.Pow(532 / waveLength, 4) * Math.Exp(-r / 8000);
                    tau += (aerosol + molecular) * BinSize;
                    double beta = aerosol / 50 + molecular / (8 * Math.PI / 3);
                    double power = constant * (1 - Math.Exp(-r / 100)) * beta / (r * r) * Math.Exp(-2 * tau) * data.LaserEnergy / 20;
                    signal[i] = power + 0.5 + 0.002 * Math.Sqrt(power + 0.5) * (random.NextDouble() - 0.5);
                }
                return signal;
            }
            data.Signal532 = Channel(532, 1e12);
            data.Signal355 = Channel(355, 6e11);
            return data;
        }
    }
}
