/*
 * Runs a TerminalServer on a free loopback port and drives the process-wide Proxy.Instance against
 * it, waiting on ActiveStatuChanged events. Polled is the shared wait: it subscribes, optionally
 * retargets the proxy, and reports whether a matching state arrived within 15 seconds. Once the
 * terminal is located, the proxy's AlgrithmParams feed a DataLoader that downloads raw profiles
 * and calculates from them. Uploaded params are expected back on the next locate.
 */
using System.Net;
using System.Net.Sockets;
using PMTracerRemoter;
using Terminal;
using Xunit;

// Proxy.Instance is one for the process, so its tests share one class and run one after another.
public class TerminalTests
{
    /// <summary>
    /// Binds port 0 so the system picks a free port, then releases it for the server or, in
    /// NothingAnsweringIsIdle, leaves nothing listening.
    /// </summary>
    private static string FreeAddress()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}/";
    }

    private static bool Polled(string url, Func<ActiveStateChangedEventArgs, bool> expected)
    {
        var seen = new TaskCompletionSource();
        // TrySetResult because the event can fire again after the first match.
        EventHandler<ActiveStateChangedEventArgs> handler = (s, e) => { if (expected(e)) seen.TrySetResult(); };
        // Subscribing before setting the URL keeps an event raised right after the change from
        // being missed; a null url waits on the current target.
        Proxy.Instance.ActiveStatuChanged += handler;
        if (url != null)
        {
            Proxy.Instance.URLString = url;
        }
        bool done = seen.Task.Wait(TimeSpan.FromSeconds(15));
        // Unsubscribing keeps handlers from earlier tests off the shared instance.
        Proxy.Instance.ActiveStatuChanged -= handler;
        return done;
    }

    [Fact]
    public async Task LocatedTerminalLoadsOneProfileAMinuteThenCalculates()
    {
        string url = FreeAddress();
        var server = new TerminalServer(url);
        server.Start();
        // The ID is expected to carry the server's port.
        Assert.True(Polled(url, e => e.State == RemoterState.Located && Proxy.Instance.ID == "PMT-" + new Uri(url).Port));
        Assert.Equal(50, Proxy.Instance.AlgrithmParams.LidarRatio);

        var loader = DataLoaderBuilder.Build();
        loader.AlgrithmParams = Proxy.Instance.AlgrithmParams;
        var events = new List<object>();
        loader.DownloadingDataBegin += (s, e) => events.Add("begin");
        loader.RawDataLoaded += (s, e) => events.Add(e.Data.Time);
        loader.DownloadingDataEnd += (s, e) => events.Add("end");
        // The range starts 30 s past 10:00, so the expected profiles are 10:01 to 10:10: ten, with
        // the partial first minute left out and the end included.
        var range = new DataRange { Begin = new DateTime(2026, 12, 1, 10, 0, 30), End = new DateTime(2026, 12, 1, 10, 10, 0) };
        await loader.LoadRawDataAsync(range);
        var expected = Enumerable.Range(1, 10).Select(m => (object)range.Begin.Date.AddHours(10).AddMinutes(m));
        Assert.Equal(new object[] { "begin" }.Concat(expected).Append("end"), events);

        var results = new TaskCompletionSource<List<CaculatedData>>();
        loader.CaculatedDataLoaded += (s, e) => results.TrySetResult(e.Results);
        loader.LoadCaculatedDataAsync(Algrithm.Visibility, null);
        // Without a range no result may arrive within half a second; the same completion source
        // then serves the ranged call.
        Assert.False(results.Task.Wait(500));
        loader.LoadCaculatedDataAsync(Algrithm.Visibility, range);
        Assert.True(results.Task.Wait(10000));
        // Each of the ten profiles must yield a positive visibility.
        Assert.Equal(10, results.Task.Result.Count(r => r.Values[Algrithm.Visibility][0] > 0));

        server.Stop();
    }

    [Fact]
    public void UploadedParamsAreWhatTheNextLocateReturns()
    {
        string url = FreeAddress();
        var server = new TerminalServer(url);
        server.Start();
        Assert.True(Polled(url, e => e.State == RemoterState.Located));
        // A deep clone is edited so the 33 can only reach Proxy.Instance through the upload and
        // the next locate.
        var uploaded = Proxy.Instance.AlgrithmParams.DeepClone();
        uploaded.LidarRatio = 33;
        Proxy.Instance.UploadAlgrithmParams(uploaded);
        Assert.True(Polled(null, e => e.State == RemoterState.Located && Proxy.Instance.AlgrithmParams.LidarRatio == 33));
        server.Stop();
    }

    [Fact]
    public void NothingAnsweringIsIdle()
    {
        Assert.True(Polled(FreeAddress(), e => e.State == RemoterState.Idle));
    }
}
