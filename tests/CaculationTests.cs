/*
 * Checks DataLoader and MultiExtDataLoader against synthetic lidar profiles whose true extinction
 * is known in closed form. Simulate builds 532 and 355 nm signals from the Aerosol and Molecular
 * models. Each test runs those signals through Caculate, CaculateOverlap or BoundaryLayerHeight.
 * It then compares the output with the same models evaluated at each bin's range. The shared
 * Params uses lidar ratio 50, the same aerosol lidar ratio the signals are built with.
 */
using LidarWare.Tools;
using MultiWaveLengthExtDataLoader;
using PMTracerRemoter;
using Xunit;

public class CaculationTests
{
    private const double Bin = 30;
    /// <summary>
    /// Index j lies at (j + 1) * 30 m, so the 6000 m reference range is index 199.
    /// </summary>
    private static readonly AlgrithmParams Params = new AlgrithmParams { LidarRatio = 50, ReferenceRange = 6000, BlindRange = 300, PM25Factor = 5e5, PM10Factor = 8e5 };

    /// <summary>
    /// Logistic step: 1e-4 per metre well below 1500 m, exactly half (5e-5) at 1500 m, and near
    /// zero a few hundred metres above; the boundary layer test looks for this edge.
    /// </summary>
    private static double Aerosol(double r) => 1e-4 / (1 + Math.Exp((r - 1500) / 50));

    /// <summary>
    /// Scales as (532/λ)^4 and decays with an 8000 m height scale; at 532 nm and r = 0 it is
    /// 1.16e-5 per metre.
    /// </summary>
    private static double Molecular(double r, double waveLength) => 1.16e-5 * Math.Pow(532 / waveLength, 4) * Math.Exp(-r / 8000);

    // The lidar equation over bins at (i + 1) * 30 m out to 30 km; one lidar ratio for all when singleComponent.
    private static LidarRawData Simulate(bool singleComponent = false, double overlapRange = 0, int minute = 0)
    {
        // tau is local to each call, so the two channels accumulate separately, and it grows
        // before the bin's signal is formed, so each bin is attenuated through its own 30 m layer
        // too.
        double[] Channel(double waveLength)
        {
            double tau = 0;
            return Enumerable.Range(1, 1000).Select(i =>
                {
                    // Aerosol is scaled by (532/λ)^1.5, which is the exponent
                    // AngstromExponentOfTwoWaveLengths expects back.
                    double r = i * Bin, a = Aerosol(r) * Math.Pow(532 / waveLength, 1.5), m = Molecular(r, waveLength);
                    tau += (a + m) * Bin;
                    // With singleComponent both parts share lidar ratio 50; otherwise molecules
                    // use 8π/3 while aerosol keeps 50.
                    double beta = singleComponent ? (a + m) / 50 : a / 50 + m / (8 * Math.PI / 3);
                    // Signal = 1e12 × overlap × β / r² × exp(−2τ) + 0.5; with the default
                    // overlapRange 0, −r/0 is −∞, so the overlap factor is exactly 1.
                    return 1e12 * (1 - Math.Exp(-r / overlapRange)) * beta / (r * r) * Math.Exp(-2 * tau) + 0.5;
                }).ToArray();
        }
        return new LidarRawData
            {
                Time = new DateTime(2026, 12, 1).AddMinutes(minute), BinSize = Bin, Location = new GeoLocation(),
                Signal532 = Channel(532), Signal355 = Channel(355), Temperature = minute, Humidity = 50
            };
    }

    /// <summary>
    /// Runs one profile and returns the per-bin array of the requested algorithm from the first
    /// result.
    /// </summary>
    private static double[] Caculate(DataLoader loader, LidarRawData data, Algrithm algrithm) =>
        loader.Caculate(new[] { data }, algrithm)[0].Values[algrithm];

    [Theory]
    [InlineData(ExtinctionCoefficientMethod.Fernald, false)]
    [InlineData(ExtinctionCoefficientMethod.Klett, true)]
    public void InversionRecoversTheExtinction(ExtinctionCoefficientMethod method, bool singleComponent)
    {
        var alpha = Caculate(new DataLoader { AlgrithmParams = Params, ExtinctionCoefficientMethod = method }, Simulate(singleComponent), Algrithm.ExtCoeff);
        // Index 5 lies at 180 m, inside the 300 m blind range, so the test expects no value there.
        Assert.True(double.IsNaN(alpha[5]));
        for (int i = 12; i < 150; i += 5)
        {
            // From index 12 (390 m) to index 147 (4440 m) the inversion must stay within 5% of the
            // true aerosol plus molecular extinction at 532 nm.
            Assert.InRange(alpha[i] / (Aerosol((i + 1) * Bin) + Molecular((i + 1) * Bin, 532)), 0.95, 1.05);
        }
    }

    [Fact]
    public void TransmittanceOpticalDepthAndVisibilityFollowTheExtinction()
    {
        var loader = new DataLoader { AlgrithmParams = Params };
        var data = Simulate();
        // Bins below index 11 are counted with the extinction at 330 m, as if the near range were
        // filled with the first bin past the blind range.
        double Tau(int bins) => Enumerable.Range(1, bins).Sum(i => (Aerosol(Math.Max(i, 11) * Bin) + Molecular(Math.Max(i, 11) * Bin, 532)) * Bin);
        double aod = Caculate(loader, data, Algrithm.AOD)[0];
        // Tau(200) integrates out to 6000 m, the reference range.
        Assert.InRange(aod / Tau(200), 0.97, 1.03);
        // Transmittance must equal exp of minus the depth to 12 decimals, with the depth doubled
        // for two-way.
        Assert.Equal(Math.Exp(-aod), Caculate(loader, data, Algrithm.AtmoTrans_OneWay)[0], 12);
        Assert.Equal(Math.Exp(-2 * aod), Caculate(loader, data, Algrithm.AtmoTrans_TwoWay)[0], 12);
        // Visibility times the 330 m extinction, converted to per kilometre, must give 3.912, so
        // visibility is expected in kilometres.
        Assert.InRange(Caculate(loader, data, Algrithm.Visibility)[0] * (Aerosol(330) + Molecular(330, 532)) * 1000 / 3.912, 0.95, 1.05);
        loader.AtmoTransmittanceMode = AtmoTransmittanceMode.FixedRange;
        // In FixedRange mode the depth is expected to match the sum over 33 bins, out to 990 m.
        Assert.InRange(Caculate(loader, data, Algrithm.AOD)[0] / Tau(33), 0.97, 1.03);
    }

    [Fact]
    public void CompressionAveragesTimeAndRangeCells()
    {
        var loader = new DataLoader { AlgrithmParams = Params, DataCompressionConfiguration = new DataCompressionConfiguration { TimeResolution = 5, RangeResolution = 60 } };
        // Only Time and Temperature depend on minute, so every profile has the same signals and a
        // range average can be checked against one profile.
        var datas = Enumerable.Range(0, 10).Select(m => Simulate(minute: m)).ToList();
        var results = loader.Caculate(datas, Algrithm.Temperature);
        // Five-minute groups average temperatures 0–4 to 2 and 5–9 to 7, one result each.
        Assert.Equal(new[] { 2.0, 7.0 }, results.Select(r => r.Values[Algrithm.Temperature][0]));
        Assert.Equal(60, results[0].Data.BinSize);
        // Merged 60 m bin 1 must be the mean of raw bins 2 and 3.
        Assert.Equal((datas[0].Signal532[2] + datas[0].Signal532[3]) / 2, results[0].Data.Signal532[1], 12);
    }

    [Fact]
    public void OnlyHumidityCorrectedParticulateMatterFollowsHumidity()
    {
        var loader = new DataLoader { AlgrithmParams = Params };
        var wet = Simulate();
        wet.Humidity = 90;
        // With the default method PM2.5 must not change when humidity goes from 50 to 90.
        Assert.Equal(Caculate(loader, Simulate(), Algrithm.PM2P5)[0], Caculate(loader, wet, Algrithm.PM2P5)[0]);
        loader.ParticulateMatterMethod = ParticulateMatterMethod.HumidityCorrected;
        // HumidityCorrected must lower PM10 at 90% humidity by more than a fifth against 50%.
        Assert.True(Caculate(loader, wet, Algrithm.PM10)[0] < Caculate(loader, Simulate(), Algrithm.PM10)[0] * 0.8);
    }

    [Fact]
    public void OverlapAndBoundaryLayerComeFromTheSignal()
    {
        var loader = new DataLoader { AlgrithmParams = Params };
        var overlap = loader.CaculateOverlap(Simulate(overlapRange: 100));
        // Index 3 is 120 m, where the simulated overlap 1 − exp(−r/100) is 1 − exp(−1.2), about
        // 0.70; index 20 at 630 m is almost 1.
        Assert.InRange(overlap[3], 1 - Math.Exp(-1.2) - 0.05, 1 - Math.Exp(-1.2) + 0.05);
        Assert.InRange(overlap[20], 0.95, 1);
        // The boundary layer is expected within 60 m of the 1500 m aerosol edge.
        Assert.InRange(loader.BoundaryLayerHeight(Simulate()), 1440, 1560);
    }

    [Fact]
    public void AngstromExponentOfTwoWaveLengths()
    {
        var loader = new MultiExtDataLoader { AlgrithmParams = Params, RawDatas = new List<LidarRawData> { Simulate() } };
        Assert.InRange(loader.Caculate()[0].AngstromExponent, 1.4, 1.6);
    }

    [Fact]
    public void CsvHasARowPerProfileAndAlgorithm()
    {
        var writer = new StringWriter();
        // Profiles are passed with minute 1 first, yet the expected Temperature rows come out in
        // time order.
        DataLoader.WriteCsv(writer, new DataLoader { AlgrithmParams = Params }.Caculate(new[] { Simulate(minute: 1), Simulate() }, Algrithm.AOD | Algrithm.Temperature));
        // Trim drops the final newline so no empty row is split.
        var rows = writer.ToString().Trim().Split(Environment.NewLine).Select(r => r.Split(',')).ToList();
        Assert.Equal(new[] { "2026-12-01 00:00:00,Temperature,0", "2026-12-01 00:01:00,Temperature,1" },
                     rows.Where(r => r[1] == "Temperature").Select(r => string.Join(",", r)));
        Assert.Equal(2, rows.Count(r => r[1] == "AOD" && double.Parse(r[2]) > 0));
    }
}
